/*
 * Reads, writes, sizes, checks and deletes files and folders on a device through an open
 * connection. Every call returns a result object instead of a bare value. Only reading is
 * asynchronous, and reading and writing report progress as percentages.
 */
using System;
using System.Threading.Tasks;
using Lanrovel.Engineering.Infrastructure.ProgressNotification;

namespace Lanrovel.Engineering.Communication.Contracts.Model
{
    /// <summary>Access to the file system of a device over an open connection.</summary>
    public interface IDeviceFileServicesAdapter
    {
        Task<IResult<byte[]>> ReadFile(IConnection connection, string path, IProgress<Percentage> progress);

        IResult WriteFile(IConnection connection, string path, byte[] data, IProgress<Percentage> progress);

        IResult<uint> GetFileSize(IConnection connection, string path);

        IResult<bool> FileExists(IConnection connection, string path);

        IResult DeleteFile(IConnection connection, string path);

        IResult DeleteDirectory(IConnection connection, string path);
    }
}
