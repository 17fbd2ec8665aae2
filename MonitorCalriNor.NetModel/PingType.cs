/*
 * Ping states a terminal status can report, each with a fixed integer value.
 */
namespace MonitorCalriNor.NetModel
{
    public enum PingType
    {
        None = 0,
        Idle = 1,
        Working = 2,
        Updating = 3,
        Unavailable = 4,
        Error = 5,
        ForceUpdate = 6
    }
}
