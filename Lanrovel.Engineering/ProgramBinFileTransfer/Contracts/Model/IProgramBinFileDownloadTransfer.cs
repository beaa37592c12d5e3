using Lanrovel.Engineering.DataTransferManager.Contracts.Model;

namespace Lanrovel.Engineering.ProgramBinFileTransfer.Contracts.Model
{
    /// <summary>The download of a program, and of its curve data, to a device.</summary>
    public interface IProgramBinFileDownloadTransfer : ITransfer
    {
    }
}
