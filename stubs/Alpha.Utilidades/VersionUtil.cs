/*
 * Stand-in for the maker's VersionUtil (Alpha.Utilidades, not served by any registry): the first
 * match of a version pattern in a path.
 */
using System.Text.RegularExpressions;

namespace Alpha.UtilidadesCalnonix.GeneralLIb.Util
{
    public static class VersionUtil
    {
        public static string ExtractVersion(string Path, string Pattern)
        {
            Match Found = Regex.Match(Path, Pattern);
            return Found.Success ? Found.Value : null;
        }
    }
}
