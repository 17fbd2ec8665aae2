/*
 * Checks lists of strings for null, empty or whitespace-only entries, with None defined as the
 * negation of Any.
 */
using System.Linq;

namespace MonitorCalriNor.NetLib
{
    /// <summary>
    /// Clase de ayuda con los strings
    /// </summary>
    public static class StringUtil
    {
        /// <summary>
        /// Se fija asi alguna de la lista de strings es null or empty o solo contiene espacios
        /// </summary>
        public static bool AnyNullOrWhiteSpace(params string[] Strings)
        {
            // With no arguments this is false, so NoneNullOrWhiteSpace is true; a null array
            // throws.
            return Strings.Any(x => string.IsNullOrWhiteSpace(x));
        }

        /// <summary>
        /// Se fija asi la lista de strings no contiene ninguno que sea null, empty o que solo contenga espacios
        /// </summary>
        public static bool NoneNullOrWhiteSpace(params string[] Strings)
        {
            return !AnyNullOrWhiteSpace(Strings);
        }

        /// <summary>
        /// Se fija si todos los strings en la lista son null, empty o contienen solo espacios
        /// </summary>
        public static bool AllNullOrWhiteSpace(params string[] Strings)
        {
            // An empty list gives true; for ("a", " ") it gives false while AnyNullOrWhiteSpace
            // gives true.
            return Strings.All(x => string.IsNullOrWhiteSpace(x));
        }
    }
}
