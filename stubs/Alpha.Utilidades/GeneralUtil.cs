/*
 * Stand-in for the maker's GeneralUtil (Alpha.Utilidades, not served by any registry): describes an
 * object as "Name: value" for each public property, comma-separated.
 */
using System.Linq;

namespace Alpha.UtilidadesCalnonix.GeneralLIb.Util
{
    public static class GeneralUtil
    {
        public static string DescribeProperties(object Item)
        {
            return string.Join(", ", Item.GetType().GetProperties().Select(Property => $"{Property.Name}: {Property.GetValue(Item)}"));
        }
    }
}
