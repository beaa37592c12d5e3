namespace Lanrovel.Implementations.Firmware
{
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	using Engineering;
	using Engineering.Firmware.Contracts.Model;

	/// <summary>
	/// A firmware loaded through a controller's serial boot loader, from a binary .lfw file whose
	/// data part holds the images of the controllers one after the other. The extended comment
	/// describes each image, in that order, with a line
	/// "Image=content,size,checksum[,variant number[,hardware interface id[,hardware ident[,min boot loader version]]]]"
	/// (content one controller bit of <see cref="Flag"/>, checksum the byte sum of the image) and
	/// gives the protocol's settings in lines "name=value" named after the properties.
	/// </summary>
	public abstract class FirmwareBootProtocol : IFirmware, IBootProtocol8400, IMultipleControllerHandling
	{
		private readonly uint dataOffset;

		protected FirmwareBootProtocol(LfwFile lfwFile)
		{
			this.FullFileName = lfwFile.LfwFileInfo.FullName;
			this.dataOffset = lfwFile.HeaderSize;
			this.VariantName = lfwFile.VariantExtended;
			this.FullVersion = lfwFile.FullVersion;
			this.Content = lfwFile.Content;
			this.UserSelectionContent = this.Content;
			this.Settings = new CommentValues(lfwFile.CommentExtended);
			this.BaudRate = this.Settings.Get(nameof(this.BaudRate), 115200u);
			this.BytesPerBlock = this.Settings.Get(nameof(this.BytesPerBlock), 256u);
		}

		public string VariantName { get; }

		public string FullVersion { get; }

		public string FullFileName { get; }

		/// <summary>The firmware file with ".xml"; the variants' further hardware ids stand in "&lt;file&gt;_Config.xml".</summary>
		public string FullConfigFileName => Path.ChangeExtension(this.FullFileName, ".xml");

		public IFirmware Firmware => this;

		public uint ReadTimeout { get; set; }

		public uint WriteTimeout { get; set; }

		public uint BaudRate { get; set; }

		public uint BootLoaderTimeoutBaseUnit => this.Settings.Get(nameof(this.BootLoaderTimeoutBaseUnit), 5000u);

		public uint BootLoaderTimeoutSecondControlUnit => this.Settings.Get(nameof(this.BootLoaderTimeoutSecondControlUnit), 5000u);

		public uint BootLoaderTimeoutMci1 => this.Settings.Get(nameof(this.BootLoaderTimeoutMci1), 5000u);

		public uint BytesPerBlock { get; set; }

		/// <summary>The block size of the FPGA; 0 takes <see cref="BytesPerBlock"/>.</summary>
		public uint BytesPerBlockFpga => this.Settings.Get(nameof(this.BytesPerBlockFpga), 0u);

		public uint BytesPerBlockMci1 => this.Settings.Get(nameof(this.BytesPerBlockMci1), 0u);

		public uint ClearFlashTimeout => this.Settings.Get(nameof(this.ClearFlashTimeout), 20000u);

		public uint FlashWriteEndTimeout => this.Settings.Get(nameof(this.FlashWriteEndTimeout), 5000u);

		public ushort Content { get; }

		/// <summary>The controllers chosen to be loaded; all that the firmware holds unless set.</summary>
		public ushort UserSelectionContent { get; set; }

		internal CommentValues Settings { get; }

		/// <summary>The images of the file, read anew, none of them chosen yet.</summary>
		public ReadOnlyCollection<ILfwFileSingle> GenerateBinList()
		{
			byte[] file = File.ReadAllBytes(this.FullFileName);
			var images = new List<ILfwFileSingle>();
			var offset = (int)this.dataOffset;
			foreach (string image in this.Settings.GetAll("Image"))
			{
				string[] fields = image.Split(',');
				var single = new LfwFileSingle
				{
					Content = CommentValues.Convert<ushort>(fields[0]),
					FirmwareSize = CommentValues.Convert<uint>(fields[1]),
					FirmwareChecksum = CommentValues.Convert<uint>(fields[2]),
					VariantNo = fields.Length > 3 ? CommentValues.Convert<uint>(fields[3]) : 0,
					HardwareInterfaceId = fields.Length > 4 ? CommentValues.Convert<uint>(fields[4]) : 0,
					HardwareIdentString = fields.Length > 5 ? fields[5].Trim() : string.Empty,
					MinBootLoaderVersion = fields.Length > 6 ? fields[6].Trim() : string.Empty,
				};
				single.FirmwareBuffer = new ReadOnlyCollection<byte>(file.Skip(offset).Take((int)single.FirmwareSize));
				offset += (int)single.FirmwareSize;
				images.Add(single);
			}

			return new ReadOnlyCollection<ILfwFileSingle>(images);
		}
	}
}
