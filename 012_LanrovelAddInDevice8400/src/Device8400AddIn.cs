using Lanrovel.AddIn.Device8400.FunctionExtensions;
using Lanrovel.Engineering;
using Lanrovel.Engineering.AddInManagement.Contracts.Model;
using Lanrovel.Engineering.Device8400.Strategies;
using Lanrovel.Model.Device;

namespace Lanrovel.AddIn.Device8400
{
    /// <summary>
    /// The add-in of the 8400 drives: registers the factory of its function extensions (logbook,
    /// export and import of all data, device application upload) for 8400 drives. It adds no pages;
    /// its diagnosis windows come from <see cref="Diagnosis8400DialogMaker"/>.
    /// </summary>
    public class Device8400AddIn : IAddIn
    {
        public void StartUpAddIn()
        {
            SystemManager.FunctionStrategyManager.RegisterFunctionStrategyFactory(new FunctionStrategyFactory(IsMatchingDeviceType));
        }

        public void ShutDownAddIn()
        {
        }

        public ReadOnlyCollection<IAddInControlDescription> GetControlDescriptions(object context)
        {
            return null;
        }

        public void ReleaseAddInControl(IAddInControl addInControl)
        {
        }

        public IAddInControl GetControl(IAddInControlDescription controlDescription, object context)
        {
            return null;
        }

        private static bool IsMatchingDeviceType(object context)
        {
            return EncodedTypeEquator8400.Is8400(context as IDevice);
        }
    }
}
