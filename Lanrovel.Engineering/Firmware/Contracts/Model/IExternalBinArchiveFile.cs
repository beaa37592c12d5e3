using System.IO;

namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>One entry of an archive file of an <see cref="IExternalBin"/> firmware.</summary>
    public interface IExternalBinArchiveFile
    {
        string ArchiveFilePath { get; }

        string ArchiveFileName { get; }

        bool IsFirmwareRoot { get; }

        MemoryStream MemoryDataStream { get; }
    }
}
