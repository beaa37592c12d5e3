namespace Lanrovel.Implementations.Firmware
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Xml.Linq;

	using Engineering;
	using Engineering.Communication.Contracts.Model;
	using Engineering.Firmware.Contracts.Model;
	using Engineering.Firmware.Contracts.Services;

	/// <summary>
	/// Opens firmware files and gives, for each family of firmware, the device codes and channels
	/// that FirmwareCodes.xml beside the program lists.
	/// </summary>
	public class FirmwareProvider : IFirmwareProvider
	{
		private readonly Lazy<XElement> codes = new Lazy<XElement>(() =>
			XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FirmwareCodes.xml")));

		/// <summary>Opens a binary .lfw file of the i700/i900, 8400, i300/i400/i500 or GlobalDrive family; other files give null.</summary>
		public IFirmware OpenFirmware(string lfwFile)
		{
			using (var lfw = new LfwFile())
			{
				if (!lfw.OpenExBinFile(lfwFile) || !lfw.ValidateLfw() || lfw.ProcessLfw() != 0)
				{
					lfw.CloseExBinFile();
					return OpenXmlFirmware(lfwFile);
				}

				switch (lfw.TargetSystem)
				{
					case TargetType.PPCADA:
					case TargetType.CPCADA:
						return new FirmwareiX00(lfw);
					case TargetType.MDS:
						return new Firmware8400(lfw);
					case TargetType.Altivar:
						return new Firmwarei300(lfw);
					case TargetType.DCTRL:
						return new FirmwareGlobalDrive(lfw);
					default:
						return null;
				}
			}
		}

		/// <summary>The family's info codes; null for a kind of communication that reaches no device of it (a data medium).</summary>
		public ReadOnlyCollection<IRawCodeDescription> GetInfoCodeSequence(IFirmware firmware, string communicationType)
		{
			if (!this.GetCommunicationChannelName(firmware, communicationType).Any())
			{
				return null;
			}

			return this.GetCodes(firmware, "InfoCode", code => true);
		}

		public ReadOnlyCollection<IRawCodeDescription> GetHardwarePlatformSequence(IFirmwareiX00 firmware)
		{
			return this.GetCodes(firmware, "HardwarePlatformCode", code => true);
		}

		/// <summary>The channels of the communication type; "Controller_SFTP" counts as "Controller".</summary>
		public ReadOnlyCollection<string> GetCommunicationChannelName(IFirmware firmware, string communicationType)
		{
			string communication = communicationType?.Split('_')[0];
			return new ReadOnlyCollection<string>(this.GetFamily(firmware).Elements("Channel")
				.Where(channel => (string)channel.Attribute("Communication") == communication)
				.Select(channel => channel.Value));
		}

		public ReadOnlyCollection<IRawCodeDescription> GetOpticalTrackingCodeSequence(IFirmware firmware, bool activate)
		{
			return this.GetCodes(firmware, "TrackingCode", code => (bool?)code.Attribute("Activate") == activate);
		}

		public IDictionary<string, IRawCodeDescription> GetSetOfControlCodes(IFirmware firmware, string name, string alternativeName)
		{
			return this.GetFamily(firmware).Elements("ControlCode")
				.Where(code => (string)code.Attribute("Set") == name || (string)code.Attribute("Set") == alternativeName)
				.ToDictionary(code => (string)code.Attribute("Name"), ToCodeDescription);
		}

		/// <summary>A file that is no binary .lfw: an XML .lfw container of an i-series Motec device or an i500 module; others give null.</summary>
		private static IFirmware OpenXmlFirmware(string lfwFile)
		{
			using (var lfw = new LfwXmlFile(lfwFile))
			{
				switch (lfw.TargetSystem)
				{
					case TargetType.MotecS:
						return new FirmwareIsM(lfw);
					case TargetType.I500Module:
						return new FirmwareI500Module(lfw);
					default:
						return null;
				}
			}
		}

		private static string GetFamilyName(IFirmware firmware)
		{
			if (firmware is IFirmwareIsM)
			{
				return "IsM";
			}

			if (firmware is IFirmwareI500Module)
			{
				return "I500Module";
			}

			return firmware is IFirmwareiX00 ? "iX00" : null;
		}

		private XElement GetFamily(IFirmware firmware)
		{
			string family = GetFamilyName(firmware);
			return this.codes.Value.Elements("Family").FirstOrDefault(element => (string)element.Attribute("Name") == family) ?? new XElement("Family");
		}

		/// <summary>The codes of the kind for the firmware's family; null when the family lists none.</summary>
		private ReadOnlyCollection<IRawCodeDescription> GetCodes(IFirmware firmware, string kind, Func<XElement, bool> select)
		{
			List<IRawCodeDescription> list = this.GetFamily(firmware).Elements(kind).Where(select).Select(ToCodeDescription).ToList();
			return list.Any() ? new ReadOnlyCollection<IRawCodeDescription>(list) : null;
		}

		/// <summary>
		/// One code: Code, SubCode, DataType (an ItemDataType), Tag (a CodeDescriptionTag), Check (a
		/// CheckType) and Value for what is expected or written, Write="true" for a write, Wait="true"
		/// to poll until the check passes, Index="true" for an index instead of a code.
		/// </summary>
		private static IRawCodeDescription ToCodeDescription(XElement code)
		{
			return new RawCodeDescription
			{
				ProductFamily = (string)code.Parent?.Attribute("Name"),
				Code = (int)code.Attribute("Code"),
				SubCode = (int?)code.Attribute("SubCode") ?? 0,
				DataType = (ItemDataType)Enum.Parse(typeof(ItemDataType), (string)code.Attribute("DataType") ?? nameof(ItemDataType.String)),
				CodeDescriptionTag = (CodeDescriptionTag)Enum.Parse(typeof(CodeDescriptionTag), (string)code.Attribute("Tag") ?? nameof(CodeDescriptionTag.NoTag)),
				CheckTypeReadResult = (CheckType)Enum.Parse(typeof(CheckType), (string)code.Attribute("Check") ?? nameof(CheckType.NoCheck)),
				Value = (string)code.Attribute("Value"),
				Direction = !((bool?)code.Attribute("Write") ?? false),
				WaitForResult = (bool?)code.Attribute("Wait") ?? false,
				IsIndex = (bool?)code.Attribute("Index") ?? false,
			};
		}
	}
}
