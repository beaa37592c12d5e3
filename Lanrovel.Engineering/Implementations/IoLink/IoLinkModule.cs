using Lanrovel.Engineering;
using Lanrovel.Engineering.IoLink.Contracts.Services;

namespace Engineering.Implementations.IoLink
{
    /// <summary>
    /// Registers the IO-Link services (identification of the devices on the ports, parameter
    /// communication), and the IO-Link function strategy of devices with IO-Link ports.
    /// </summary>
    public class IoLinkModule : IEngineeringModule
    {
        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<ITerminalFunctionIdentification, IoLinkMaster>()
                .Add<IIoLinkParameterCommunication2, IoLinkMaster>();
        }

        public void Initialize()
        {
            SystemManager.FunctionStrategyManager.RegisterFunctionStrategyFactory(new IoLinkMaster());
        }
    }
}
