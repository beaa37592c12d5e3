/*
 * Exposes a firmware file on disk, whether its checksum is checked, and the files inside it when
 * it is an archive.
 */
using System.Collections.Generic;
using System.IO;

namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>One file of an <see cref="IExternalBin"/> firmware.</summary>
    public interface IExternalBinFile
    {
        bool ChecksumCheck { get; }

        bool IsArchive { get; }

        IList<IExternalBinArchiveFile> ArchiveFiles { get; }

        FileInfo File { get; }
    }
}
