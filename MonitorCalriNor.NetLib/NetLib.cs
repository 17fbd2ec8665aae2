using System;
using System.Linq;

namespace MonitorCalriNor.NetLib
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Determine if a DateTime? is missing or out of tolerance.
        /// </summary>
        public static bool OutOfTolerance(this DateTime? Date, long ToleranceInSeconds)
        {
            // Uses local time. A null date always counts as out of tolerance. A future date gives
            // a negative age and is within it. E.g. 90 seconds ago with tolerance 60 gives true.
            return Date == null || (DateTime.Now - (DateTime)Date).TotalSeconds > ToleranceInSeconds;

        }
    }
    public static class StringUtil
    {
        /// <summary>
        /// Check whether any of the strings is null or white space.
        /// </summary>
        /// <returns>True if one or more parameters is null or white space. Returns False if none is.</returns>
        public static bool AnyNullOrWhiteSpace(params string[] Strings)
        {
            // With no arguments this returns false.
            return Strings.Any(x => string.IsNullOrWhiteSpace(x));
        }

        /// <returns>True if none of the strings is null or white space. Returns False if any param string is null or empty</returns>
        public static bool NoneNullOrWhiteSpace(params string[] Strings)
        {
            // With no arguments this returns true.
            return !AnyNullOrWhiteSpace(Strings);
        }
        /// <returns>True if all string parameters are null or white space. Returns False if any param string has a value.</returns>
        public static bool AllNullOrWhiteSpace(params string[] Strings)
        {
            // With no arguments this returns true, so the result here and from AnyNullOrWhiteSpace
            // can both be true only for mixed or all-blank input.
            return Strings.All(x => string.IsNullOrWhiteSpace(x));
        }
    }
}
