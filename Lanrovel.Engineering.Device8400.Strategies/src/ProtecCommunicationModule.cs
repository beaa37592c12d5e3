/*
 * Lists communication module kinds, with None for no module.
 */
namespace Lanrovel.Engineering.Device8400.Strategies
{
    public enum ProtecCommunicationModule
    {
        CanOpen,
        EtherNetIp,
        Profibus,
        Profinet,
        None
    }
}
