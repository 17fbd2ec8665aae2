/*
 * Plugin environments with fixed integer values, from None through All.
 */
namespace MonitorCalriNor.NetModel
{
    public enum PluginsEnvironment
    {
        None = 0,
        Production = 1,
        ProductionV2 = 2,
        Development = 3,
        All = 4
    }
}
