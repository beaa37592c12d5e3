using System.Collections.Generic;

namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>A firmware delivered as files to transfer to a device (archives or plain files).</summary>
    public interface IExternalBin
    {
        string RawFirmwareFile { get; }

        IList<IExternalBinFile> ListOfExternalFiles { get; }

        long TotalDataSize { get; }
    }
}
