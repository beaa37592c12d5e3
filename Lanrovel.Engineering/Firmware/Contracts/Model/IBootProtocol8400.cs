/*
 * Settings of a serial boot-loader transfer of one firmware: its timeouts, baud rate and block
 * sizes.
 */
namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>The settings of the serial boot-loader protocol that a firmware is loaded with.</summary>
    public interface IBootProtocol8400
    {
        IFirmware Firmware { get; }

        uint ReadTimeout { get; set; }

        uint WriteTimeout { get; set; }

        uint BaudRate { get; set; }

        uint BootLoaderTimeoutBaseUnit { get; }

        uint BootLoaderTimeoutSecondControlUnit { get; }

        uint BootLoaderTimeoutMci1 { get; }

        /// <summary>
        /// Only this block size can be set; the FPGA and Mci1 block sizes below can only be read.
        /// </summary>
        uint BytesPerBlock { get; set; }

        uint BytesPerBlockFpga { get; }

        uint BytesPerBlockMci1 { get; }

        uint ClearFlashTimeout { get; }

        uint FlashWriteEndTimeout { get; }
    }
}
