/*
 * Treats a missing timestamp, or one older than the tolerance measured against local time, as
 * stale.
 */
using System;

namespace MonitorCalriNor.NetLib
{
    public static class ExtensionMethods
    {
        public static bool OutOfTolerance(this DateTime? Date, long ToleranceInSeconds)
        {
            if (Date.HasValue)
            {
                // With a tolerance of 60, a date 61 seconds old is stale, but one exactly 60
                // seconds old is not.
                return (DateTime.Now - Date.Value).TotalSeconds > ToleranceInSeconds;
            }
            return true;
        }
    }
}
