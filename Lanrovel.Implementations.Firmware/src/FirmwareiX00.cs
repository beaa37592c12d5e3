namespace Lanrovel.Implementations.Firmware
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	using Engineering.Firmware.Contracts.Model;

	/// <summary>
	/// A firmware of the i700/i900 family, from a binary .lfw file. Its extended comment may name
	/// the kind of device ("SubType=Corial", "Inverter" or "MisOnly"; Inverter when missing) and the
	/// hardware platforms it runs on ("HwPlatform=1,3"). The firmware is one raw file, the .lfw
	/// itself, which a file transfer sends as it is; it names no external files.
	/// </summary>
	public class FirmwareiX00 : IFirmwareiX00, IExternalBin
	{
		public FirmwareiX00(LfwFile lfwFile)
		{
			this.VariantName = lfwFile.VariantExtended;
			this.FullVersion = lfwFile.FullVersion;
			this.SubType = (IxSubType)Enum.Parse(typeof(IxSubType), GetCommentValue(lfwFile, "SubType") ?? nameof(IxSubType.Inverter), true);
			this.HwPlatform = GetCommentValue(lfwFile, "HwPlatform") ?? string.Empty;
			this.RawFirmwareFile = lfwFile.LfwFileInfo.FullName;
		}

		public string VariantName { get; }

		public string FullVersion { get; }

		public IxSubType SubType { get; }

		public string HwPlatform { get; }

		public string RawFirmwareFile { get; }

		public IList<IExternalBinFile> ListOfExternalFiles { get; } = new List<IExternalBinFile>();

		public long TotalDataSize => new FileInfo(this.RawFirmwareFile).Length;

		private static string GetCommentValue(LfwFile lfwFile, string key)
		{
			return lfwFile.CommentExtended.Split('\n')
				.Select(line => line.Trim())
				.Where(line => line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
				.Select(line => line.Substring(key.Length + 1).Trim())
				.FirstOrDefault();
		}
	}
}
