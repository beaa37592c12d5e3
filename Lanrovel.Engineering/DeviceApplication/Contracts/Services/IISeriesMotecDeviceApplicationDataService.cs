using System.Collections.Generic;
using Iodd.Abstractions;
using Lanrovel.Engineering.ApplicationData.Contracts.Model;
using Lanrovel.Engineering.IoLink.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.DeviceApplication.Contracts.Services
{
    /// <summary>The IO-Link content of device applications (LDA) of the i-series Motec drives.</summary>
    public interface IISeriesMotecDeviceApplicationDataService
    {
        /// <summary>
        /// Whether the application's IO_LINK_DATA file is missing or older than its IO-Link port
        /// files; gives the ports' parameter data and device descriptions by terminal number.
        /// </summary>
        bool IoLinkDataFileIsMissingOrDirty(IDevice device, IApplicationDataFile applicationDataFile, out SortedDictionary<int, IoLinkParameterFileData> parameterFileDataSet, out SortedDictionary<int, IoLinkDeviceDescription> deviceDescriptionSet);
    }
}
