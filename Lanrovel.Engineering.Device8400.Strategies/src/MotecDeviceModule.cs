/*
 * Lists module kinds: three terminal variants, then bus and network kinds, each paired with a
 * Safety variant, and None for no module.
 */
namespace Lanrovel.Engineering.Device8400.Strategies
{
    public enum MotecDeviceModule
    {
        EasyTerminal,
        ExtensionTerminal,
        StandardTerminal,
        Asi,
        AsiSafety,
        Can,
        CanSafety,
        EtherCat,
        EtherCatSafety,
        EtherNet,
        EtherNetSafety,
        Profibus,
        ProfibusSafety,
        Profinet,
        ProfinetSafety,
        PowerLink,
        PowerLinkSafety,
        MotecTcpIp,
        MotecTcpIpSafety,
        None
    }
}
