/*
 * Describes one image: its bytes, checksum and size, the hardware it fits, and Chosen, the only
 * member a caller can set.
 */
namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>One controller image of a firmware file.</summary>
    public interface ILfwFileSingle
    {
        bool Chosen { get; set; }

        ushort Content { get; }

        ReadOnlyCollection<byte> FirmwareBuffer { get; }

        uint FirmwareChecksum { get; }

        uint FirmwareSize { get; }

        string HardwareIdentString { get; }

        uint HardwareInterfaceId { get; }

        /// <summary>"Boot-&lt;min&gt;-&lt;max&gt;", or empty.</summary>
        string MinBootLoaderVersion { get; }

        uint VariantNo { get; }
    }
}
