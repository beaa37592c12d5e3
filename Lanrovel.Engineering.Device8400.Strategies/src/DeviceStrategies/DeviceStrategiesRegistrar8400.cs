using System;
using System.Collections.Generic;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Device8400.Strategies.DeviceStrategies.Logbook;
using Lanrovel.Engineering.Device8400.Strategies.DeviceStrategies.LogbookBaseLine;
using Lanrovel.Engineering.Device8400.Strategies.DeviceStrategies.ParameterSetTransfer;
using Lanrovel.Engineering.DeviceStrategies.Strategies;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Device8400.Strategies.DeviceStrategies
{
    /// <summary>
    /// The device strategies of the 8400 family: the logbook (the BaseLine format for BaseLine and
    /// Motec drives, else the format with trace items) and the parameter set upload and download.
    /// </summary>
    public class DeviceStrategiesRegistrar8400 : DeviceStrategiesRegistrar
    {
        public override IEnumerable<Type> GetStrategyTypes(IDevice device)
        {
            if (!EncodedTypeEquator8400.Is8400(device))
            {
                return Type.EmptyTypes;
            }

            string encodedType = SystemManager.GetService<IDescriptionManager>().GetDescription(device).Identity.EncodedType;
            Type logbook = EncodedTypeEquator8400.Is8400BL(encodedType) || EncodedTypeEquator8400.Is8400Motec(encodedType)
                ? typeof(LogbookReaderDevice8400BaseLine)
                : typeof(LogbookReaderDevice8400);
            return new[] { logbook, typeof(ParameterSetTransfer8400) };
        }
    }
}
