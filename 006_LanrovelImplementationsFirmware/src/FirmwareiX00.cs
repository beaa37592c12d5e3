namespace Lanrovel.Implementations.Firmware
{
	using System;
	using System.Linq;

	using Engineering.Firmware.Contracts.Model;

	/// <summary>
	/// A firmware of the i700/i900 family, from a binary .lfw file. Its extended comment may name
	/// the kind of device ("SubType=Corial", "Inverter" or "MisOnly"; Inverter when missing) and the
	/// hardware platforms it runs on ("HwPlatform=1,3").
	/// </summary>
	public class FirmwareiX00 : IFirmwareiX00
	{
		public FirmwareiX00(LfwFile lfwFile)
		{
			this.VariantName = lfwFile.VariantExtended;
			this.FullVersion = lfwFile.FullVersion;
			this.SubType = (IxSubType)Enum.Parse(typeof(IxSubType), GetCommentValue(lfwFile, "SubType") ?? nameof(IxSubType.Inverter), true);
			this.HwPlatform = GetCommentValue(lfwFile, "HwPlatform") ?? string.Empty;
		}

		public string VariantName { get; }

		public string FullVersion { get; }

		public IxSubType SubType { get; }

		public string HwPlatform { get; }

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
