/*
 * Lists the two kinds of logbook trace, Bool and Normed100.
 */
namespace Lanrovel.Engineering.Device8400.Strategies.DeviceStrategies.Logbook
{
    public enum TraceType
    {
        Bool,
        Normed100,
    }
}
