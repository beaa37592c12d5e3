namespace Lanrovel.Implementations.Firmware
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;

	using Engineering;
	using Engineering.Firmware.Contracts.Model;

	/// <summary>
	/// The lfw file contains all information which neccessary for loading a new firmware to the i700 system.
	/// </summary>
	public class LfwFile : ILfwFileElements, IDisposable
	{
		#region Private Members
		private TargetType _TargetSystem = TargetType.NotAssigned;

		/// <summary>
		/// Length of the lfw header.
		/// </summary>
		private const int BinInfoSize = 36;

		/// <summary>
		/// Length of the author name.
		/// </summary>
		private const int AuthorSize = 300;

		/// <summary>
		/// Binary reader.
		/// </summary>
		private BinaryReader br;

		/// <summary>
		/// Length of the lfw file.
		/// </summary>
		private long fileLengthExBinFile;

		/// <summary>
		/// The power drive system material number.
		/// </summary>
		private byte[] ekz;

		/// <summary>
		/// The version of the lfw file.
		/// </summary>
		private int singelVerionFromLfwHeader;

		/// <summary>
		/// The build number of the related firmware.
		/// </summary>
		private int buildNumber;

		/// <summary>
		/// The name of the author of the firmware.
		/// </summary>
		private byte[] authorName;

		/// <summary>
		/// The surname of the author of the firmware.
		/// </summary>
		private byte[] authorSurName;

		/// <summary>
		/// The build date of the firmware.
		/// </summary>
		private byte[] buildDate;

		/// <summary>
		/// The comment within the lfw file.
		/// </summary>
		private byte[] comment;
		#endregion

		#region Public Properties
		/// <summary>
		/// Gets a binary file information.
		/// </summary>
		public FileInfo LfwFileInfo { get; set; }
		#endregion

		#region Public methods
		/// <summary>
		/// Opens the lfw file.
		/// </summary>
		/// <param name="file">
		/// Name of the lfw file.
		/// </param>
		/// <returns>
		/// True if the lfw file could be opened successfully.
		/// </returns>
		public bool OpenExBinFile(string file)
		{
			// The file info is set before the open is attempted, so it is present even when this
			// returns false.
			this.LfwFileInfo = new FileInfo(file);

			try
			{
				// The reader keeps the stream open until CloseExBinFile or Dispose; other
				// exceptions from File.Open, such as IOException or UnauthorizedAccessException,
				// are not caught here and reach the caller.
				br = new BinaryReader(File.Open(file, FileMode.Open, FileAccess.Read));
			}
			catch (AccessViolationException)
			{
				return false;
			}
			catch (DirectoryNotFoundException)
			{
				return false;
			}
			catch (FileNotFoundException)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Validates a ELAN based firmware (Elan, Lexium, Altivar).
		/// The i700 systemhas different firmwares than Elan, Lexium, Altivar firmwares.
		/// </summary>
		/// <returns>
		/// True if this is an ELAN based firmware.
		/// </returns>
		public bool ValidateLfw()
		{
			var systemList = new List<string> { "93", "94", "84", "I3", "I4", "I5", "IX", "CX" };
			if (br == null)
			{
				return false;
			}

			byte[] binInfo;
			try
			{
				// The 16 bytes read here start at offset 12, the same bytes ScanHeader later
				// stores as the product code after three Int32 fields.
				br.BaseStream.Position = 12;
				binInfo = br.ReadBytes(16);
				// The position is reset to 0 because ScanHeader reads the header from the current
				// position, not from a fixed offset.
				br.BaseStream.Position = 0;
			}
			catch (Exception)
			{
				return false;
			}

			string info = ByteArrayToString(binInfo);
			if (info.Length < 5)
			{
				return false;
			}

			// Characters 3 and 4 of the product code hold the system code; TargetSystem reads the
			// same two characters through Model.
			string system = info.Substring(3, 2);

			return systemList.Contains(system);
		}

		/// <summary>
		/// Processes the lfw file, read data from the header.
		/// </summary>
		/// <returns>
		/// 0 if all informations could be read successfully.
		/// -1 if the memory stream is not present or the file is not opened.
		/// 1 if an argument is out of range (not applicable).
		/// 2 if the end of the file is reached.
		/// 3 if a general error with reading of the file has occured.
		/// </returns>
		public int ProcessLfw()
		{
			int error = this.ScanHeader();
			// Only the IX and CX targets carry a payload that is read into BinData; for every
			// other target the header alone is read and BinData stays null.
			if (error == 0 && (TargetType.PPCADA == this.TargetSystem || TargetType.CPCADA == this.TargetSystem))
			{
				return this.ScanData();
			}

			return error;
		}

		/// <summary>
		/// Closes the lfw file.
		/// </summary>
		public void CloseExBinFile()
		{
			if (br != null)
			{
				br.Close();
				br = null;
			}
		}
		#endregion

		#region Getter Properties
		/// <summary>
		/// Gets the length of the lfw file.
		/// </summary>
		public long LengthExBinFile
		{
			get { return this.fileLengthExBinFile; }
		}

		/// <summary>
		/// Gets the power drive system part number.
		/// </summary>
		public string Ekz
		{
			get
			{
				return ByteArrayToString(this.ekz);
			}
		}

		/// <summary>
		/// Gets the firmware version.
		/// </summary>
		public string FwVersion
		{
			get
			{
			  // Characters 9 and 10 of the product code form the version, e.g. a code with '1' and
			  // '3' there gives "1.3"; a code shorter than 11 characters throws here.
			  StringBuilder version = new StringBuilder(this.Ekz.Substring(9, 1));
			  version.Append(".");
			  version.Append(this.Ekz.Substring(10, 1));
			  return version.ToString();
			}
		}

		/// <summary>
		/// Gets the model code.
		/// </summary>
		public string Model
		{
			get
			{
				return this.Ekz.Substring(3, 5);
			}
		}

		/// <summary>
		/// Gets the variant name.
		/// </summary>
		public string Variant
		{
			get
			{
				// The 11 characters from index 3 are taken and positions 7 and 10 are masked with
				// 'x', so variants differing only there compare equal.
				StringBuilder variant = new StringBuilder(this.Ekz.Substring(3, 11));
				variant[10] = 'x';
				variant[7] = 'x';
				return variant.ToString();
			}
		}

		/// <summary>
		/// Gets the lfw file version.
		/// </summary>
		public int MainVersionFromLfwHeader
		{
			get { return this.singelVerionFromLfwHeader; }
		}

		/// <summary>
		/// Gets the build number of the firmware.
		/// </summary>
		public int BuildNumber
		{
			get { return this.buildNumber; }
		}

		/// <summary>
		/// Gets the author name of the firmware.
		/// </summary>
		public string AuthorName
		{
			get
			{
				return ByteArrayToString(this.authorName);
			}
		}

		/// <summary>
		/// Gets the surname of the author of the firmware.
		/// </summary>
		public string AuthorSurName
		{
			get
			{
				return ByteArrayToString(this.authorSurName);
			}
		}

		/// <summary>
		/// Gets the build date of the firmware.
		/// </summary>
		public string BuildDate
		{
			get
			{
				return ByteArrayToString(this.buildDate);
			}
		}

		/// <summary>
		/// Gets the comment.
		/// </summary>
		public ExtendedCommentData ExtendedComment
		{
			get
			{
				// A new ExtendedCommentData is built on every read, and VariantExtended,
				// FullVersion, CommentExtended and Content each go through it.
				return new ExtendedCommentData(this.comment, this.FwVersion, this.Variant, this.TargetSystem);
			}
		}

		/// <summary>
		/// Gets or sets the header size.
		/// </summary>
		public uint HeaderSize { get; private set; }

		/// <summary>
		/// Gets the variant name.
		/// </summary>
		public string VariantExtended
		{
			get
			{
				return this.ExtendedComment.VariantName;
			}
		}

		/// <summary>
		/// Gets the full version of the firmware (V01.30.52.23).
		/// </summary>
		public string FullVersion
		{
			get
			{
				return this.ExtendedComment.FullVersion;
			}
		}

		/// <summary>
		/// Gets the comment of the lfw file.
		/// </summary>
		public string CommentExtended
		{
			get
			{
				return this.ExtendedComment.Comment;
			}
		}

		/// <summary>
		/// Gets the target of the firmware.
		/// </summary>
		public TargetType TargetSystem
		{
			get
			{
				// The target is recomputed from Model on each read, so it is only valid after
				// ScanHeader has filled the product code.
				this._TargetSystem = TargetType.NotAssigned;
				string val = this.Model.Substring(0, 2);

				if (string.Compare(val, "93", StringComparison.OrdinalIgnoreCase) == 0)
				{
					this._TargetSystem = TargetType.DCTRL;
				}

				if (string.Compare(val, "94", StringComparison.OrdinalIgnoreCase) == 0)
				{
					this._TargetSystem = TargetType.DTM;
				}

				if (string.Compare(val, "84", StringComparison.OrdinalIgnoreCase) == 0)
				{
					this._TargetSystem = TargetType.MDS;
				}

				if (string.Compare(val, "I3", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(val, "I4", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(val, "I5", StringComparison.OrdinalIgnoreCase) == 0)
				{
					this._TargetSystem = TargetType.Altivar;
				}

				if (string.Compare(val, "IX", StringComparison.OrdinalIgnoreCase) == 0)
				{
					this._TargetSystem = TargetType.PPCADA;
				}

				if (string.Compare(val, "CX", StringComparison.OrdinalIgnoreCase) == 0)
				{
					this._TargetSystem = TargetType.CPCADA;
				}

				return this._TargetSystem;
			}
		}
		#endregion

		#region Private / Internal Methods
		/// <summary>
		/// Scans the data of the lfw file.
		/// </summary>
		/// <returns>
		/// 0 if all informations could be read successfully.
		/// -1 if the memory stream is not present or the file is not opened.
		/// 1 if an argument is out of range (not applicable).
		/// 3 if a general error with reading of the file has occured.
		/// 4 if the stream does not support the operation.
		/// </returns>
		private int ScanData()
		{
			// The payload is everything after the header; HeaderSize must come from a successful
			// ScanHeader or the whole file is taken.
			long length = this.LengthExBinFile - this.HeaderSize;
			if (length <= 0)
			{
				return -1;
			}

			if (br == null || !br.BaseStream.CanRead || !br.BaseStream.CanSeek)
			{
				return -1;
			}

			try
			{
				br.BaseStream.Position = this.HeaderSize;
				// The cast to int limits the payload to int.MaxValue bytes.
				this.BinData = new ReadOnlyCollection<byte>(br.ReadBytes((int)length));
			}
			catch (ArgumentOutOfRangeException)
			{
				return 1;
			}
			catch (IOException)
			{
				return 3;
			}
			catch (NotSupportedException)
			{
				return 4;
			}

			return 0;
		}

		/// <summary>
		/// Gets or sets the binary data following the header.
		/// </summary>
		public ReadOnlyCollection<byte> BinData { get; set; }

		/// <summary>
		/// Gets the content of the firmware.
		/// </summary>
		public ushort Content
		{
			get
			{
				return this.ExtendedComment.Content;
			}
		}

		/// <summary>
		/// Scans header of the lfw file.
		/// </summary>
		/// <returns>
		/// 0 if all informations could be read successfully.
		/// -1 if the memory stream is not present or the file is not opened.
		/// 1 if an argument is out of range (not applicable).
		/// 2 if the end of the file is reached.
		/// 3 if a general error with reading of the file has occured.
		/// </returns>
		private int ScanHeader()
		{
			this.HeaderSize = 0;

			// check whether the memory stream is present and the file is opened
			if (br == null || !br.BaseStream.CanRead || !br.BaseStream.CanSeek)
			{
				return -1;
			}

			// The length is taken before reading so ScanData can later subtract HeaderSize from
			// it.
			this.fileLengthExBinFile = br.BaseStream.Length;

			try
			{
				// The header is read sequentially from the current position, which ValidateLfw
				// leaves at 0.
				this.singelVerionFromLfwHeader = br.ReadInt32();

				this.buildNumber = br.ReadInt32();

				// revision - ignore
				br.ReadInt32();

				// 16 byte ekz - product code
				this.ekz = new byte[16];
				this.ekz = br.ReadBytes(16);

				// History - ignore
				br.ReadInt32();

				// reserved - ignore
				br.ReadInt32();
			}
			catch (ArgumentOutOfRangeException)
			{
				return 1;
			}
			catch (EndOfStreamException)
			{
				return 2;
			}
			catch (IOException)
			{
				return 3;
			}

			try
			{
				// 100 byte author name
				this.authorName = new byte[100];
				this.authorName = br.ReadBytes(100);

				// 100 byte author surname - department
				this.authorSurName = new byte[100];
				this.authorSurName = br.ReadBytes(100);

				// 100 byte author build date
				this.buildDate = new byte[100];
				this.buildDate = br.ReadBytes(100);
			}
			catch (ArgumentOutOfRangeException)
			{
				return 1;
			}
			catch (IOException)
			{
				return 3;
			}

			try
			{
				/* firmware comment */

				// 4 byte reserved
				br.ReadUInt32();
				uint commentSize = br.ReadUInt32();

				// the comment cannot be longer than the rest of the file
				if (commentSize > br.BaseStream.Length - br.BaseStream.Position)
				{
					return 2;
				}

				this.comment = br.ReadBytes((int)commentSize);

				// HeaderSize = bin info + author block + reserved + comment size + comment
				this.HeaderSize = BinInfoSize + AuthorSize + 4 + 4 + commentSize;
			}
			catch (ArgumentOutOfRangeException)
			{
				return 1;
			}
			catch (IOException)
			{
				return 3;
			}

			return 0;
		}

		#endregion

		#region Helpers
		/// <summary>
		/// Bytes are decoded as UTF-8 as they stand, so trailing zero padding in the fixed-size
		/// fields stays in the returned string.
		/// </summary>
		private static string ByteArrayToString(byte[] arr)
		{
			return new System.Text.UTF8Encoding().GetString(arr);
		}
		#endregion

		/// <summary>
		/// Disposes the object.
		/// </summary>
		public void Dispose()
		{
			if (this.br != null)
			{
				this.br.Close();
			}
		}
	}
}
