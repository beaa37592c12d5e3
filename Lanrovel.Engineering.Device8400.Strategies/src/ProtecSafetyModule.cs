/*
 * Lists three numbered safety option kinds, plus None.
 */
namespace Lanrovel.Engineering.Device8400.Strategies
{
    public enum ProtecSafetyModule
    {
        SafetyOption10,
        SafetyOption20,
        SafetyOption30,
        None
    }
}
