using System.Collections.Generic;
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.SystemFacade;
using Lanrovel.Model.Device;

namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>
    /// A transfer of the parameter set between the selected online device and its project device,
    /// the offline device linked with it, through the device's parameter set strategy.
    /// </summary>
    public abstract class ParameterSetTransferCommand : CommandBase
    {
        protected static IDeviceLinks Links => SystemManager.GetService<IDeviceLinks>();

        protected static IParameterManager ParameterManager => SystemManager.GetService<IParameterManager>();

        /// <summary>The device's parameter set strategy of the type; null without a device or strategy.</summary>
        protected static T Strategy<T>(IDevice device)
            where T : class
        {
            return device == null ? null : SystemManager.GetService<IDeviceStrategyManager>().GetStrategy<T>(device);
        }

        /// <summary>The values as values of the same parameters of the target device; values of parameters it lacks are left out.</summary>
        protected static List<IParameterValue> ValuesOf(IDevice target, IEnumerable<IParameterValue> values)
        {
            return values
                .Select(value => new { Value = value, Parameter = ParameterManager.GetParameter(target, value.Parameter.Id) })
                .Where(pair => pair.Parameter != null)
                .Select(pair => ParameterManager.CreateParameterValue(pair.Parameter, pair.Value.Value))
                .ToList();
        }

        /// <summary>Traces the parameters that were not transferred.</summary>
        protected sealed class TracedNotification : IParameterSetTransferNotification
        {
            private readonly ITracing tracing;

            public TracedNotification()
            {
                this.tracing = SystemManager.GetTracing(this);
            }

            public void NotifyProgress(int current, int max, string message)
            {
            }

            public void NotifyError(object transferError)
            {
                this.tracing.Error("{0}", transferError);
            }

            public void NotifyError(IParameterResult parameterResult)
            {
                this.tracing.Error("{0}: {1}", parameterResult.Parameter.Id, parameterResult.Error);
            }
        }
    }
}
