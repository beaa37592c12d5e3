using System;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Infrastructure.ProgressNotification;

namespace Lanrovel.Engineering.DeviceApplication.Contracts.Services
{
    /// <summary>The files of devices, through the adapter of their connection.</summary>
    public interface IDeviceFileServices
    {
        IResult DeleteFile(IConnection connection, string fileName);

        IResult WriteFile(IConnection connection, string fileName, byte[] content, IProgress<Percentage> progress);
    }
}
