namespace Lanrovel.Implementations.Firmware
{
	using Engineering;
	using Engineering.Firmware.Contracts.Model;

	/// <summary>The image of one controller in a firmware file, as <see cref="FirmwareBootProtocol"/> reads it.</summary>
	public class LfwFileSingle : ILfwFileSingle
	{
		public bool Chosen { get; set; }

		public ushort Content { get; internal set; }

		public ReadOnlyCollection<byte> FirmwareBuffer { get; internal set; }

		/// <summary>The byte sum of the image that the file states.</summary>
		public uint FirmwareChecksum { get; internal set; }

		public uint FirmwareSize { get; internal set; }

		public string HardwareIdentString { get; internal set; }

		public uint HardwareInterfaceId { get; internal set; }

		public string MinBootLoaderVersion { get; internal set; }

		public uint VariantNo { get; internal set; }
	}
}
