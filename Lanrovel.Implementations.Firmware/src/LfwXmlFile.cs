namespace Lanrovel.Implementations.Firmware
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Xml;

	using Engineering.Firmware.Contracts.Model;

	/// <summary>
	/// Firmware Entries will be found in the Storage, which is described in the xml
	/// </summary>
	public class LfwXmlFirmwareEntry
	{
		/// <summary>
		/// Number of the file, starting with 1
		/// </summary>
		internal int Index { get; set; }

		/// <summary>
		/// Tag of the file
		/// </summary>
		internal string Tag { get; set; }

		/// <summary>
		/// File Name and Extension
		/// </summary>
		internal string FileName { get; set; }
	}

	/// <summary>
	/// Analyzis of the iSeriesMotec Firmware Storage
	/// </summary>
	public class LfwXmlFile : ILfwFileElements, IDisposable
	{
		#region Private Members
		/// <summary>
		/// Class with the Content which will be found in the .lfw XML Content
		/// </summary>
		private readonly Dictionary<string, string> lfwXmlContentManagement = new Dictionary<string, string>();

		/// <summary>
		/// Class with all available firmware files in the Data Part from the .lfw XML Content
		/// </summary>
		private readonly List<LfwXmlFirmwareEntry> lfwXmlFirmwareEntries = new List<LfwXmlFirmwareEntry>();
		#endregion

		#region Constructor
		/// <summary>
		/// Initializes a new instance of the <see cref="LfwXmlFile"/> class.
		/// </summary>
		/// <param name="file">
		/// The file.
		/// </param>
		public LfwXmlFile(string file)
		{
			// The keys are added up front so the getters below never miss a key and return an
			// empty string when the element is absent.
			this.LfwFileInfo = new FileInfo(file);
			
			// Initialize:
			this.lfwXmlContentManagement.Add("Device", string.Empty);
			this.lfwXmlContentManagement.Add("ProductType", string.Empty);
			this.lfwXmlContentManagement.Add("Version", string.Empty);
			this.lfwXmlContentManagement.Add("BuildNo", string.Empty);
			this.lfwXmlContentManagement.Add("Company", string.Empty);
			this.lfwXmlContentManagement.Add("Department", string.Empty);
			this.lfwXmlContentManagement.Add("Comment", string.Empty);
			this.lfwXmlContentManagement.Add("BuildDate", string.Empty);

			// On any failure the constructor returns early, leaving the fields at their empty
			// defaults, Target null and FileList empty.
			try
			{
				this.fs = File.Open(file, FileMode.Open, FileAccess.Read);
			}
			catch (Exception)
			{
				fs?.Close();
				return;
			}

			// XmlResolver is cleared so loading does not resolve external entities or DTDs.
			this.xml = new XmlDocument { XmlResolver = null };

			try
			{
				if (fs != null)
				{
					this.xml.Load(this.fs);
				}
			}
			catch (Exception)
			{
				fs?.Close();
				return;
			}

			var root = this.xml.DocumentElement;
			if (root == null)
			{
				fs?.Close();
				return;
			}

			// Only a root named LfwFile, ignoring case, is read; any other document leaves all
			// values empty.
			if (string.Compare(root.Name, "LfwFile", StringComparison.OrdinalIgnoreCase) != 0)
			{
				fs?.Close();
				return;
			}

			// Analyzis of the Documend style and save in data.
			var l = this.xml.GetElementsByTagName("*");
			// Every element in the document is visited, so when a name appears more than once the
			// last one's text wins.
			foreach (XmlNode xn in l)
			{
				if (this.lfwXmlContentManagement.ContainsKey(xn.Name))
				{
					this.lfwXmlContentManagement[xn.Name] = xn.InnerText;

					if (xn.Name == "Device")
					{
						if (xn.Attributes != null)
						{
							// The Target attribute is read only from a Device element; if missing,
							// Target stays null and TargetSystem gives NotAssigned.
							this.Target = xn.Attributes["Target"]?.Value;
						}
					}
				}
			}

			// Scan the FirmwareEntries
			var firmwareList = this.xml.GetElementsByTagName("Firmware");

			if (firmwareList.Count > 0)
			{
				foreach (XmlNode xn in firmwareList)
				{
					if (xn != null)
					{
						// A Firmware element without attributes is skipped; one with attributes
						// but no valid number gets Index 0.
						if (xn.Attributes?.Count > 0)
						{
							LfwXmlFirmwareEntry e = new LfwXmlFirmwareEntry();
							foreach (XmlAttribute attr in xn.Attributes)
							{
								switch (attr.Name)
								{
									case "number":
										int.TryParse(attr.Value, out var val);
										e.Index = val;
										break;
									case "tag":
										e.Tag = attr.Value;
										break;
									case "name":
										e.FileName = attr.Value;
										break;
								}
							}
							this.lfwXmlFirmwareEntries.Add(e);
						}
					}
				}
			}

			// Close
			this.fs?.Close();
		}
		#endregion

		#region Private Properties
		/// <summary>
		/// Gets or sets the target view of the system idetification
		/// see Tags in the xml.
		/// </summary>
		private string Target { get; set; }
		#endregion

		#region Public methods

		/// <summary>
		/// Processes the lfw file. The xml container holds no binary data to be processed.
		/// </summary>
		/// <returns>
		/// Always false.
		/// </returns>
		public bool ProcessLfw()
		{
			// This always returns false, whereas the binary reader returns 0 on success.
			return false;
		}

		#endregion

		#region Getter Properties
		/// <summary>
		/// Gets the lfw file info.
		/// </summary>
		public FileInfo LfwFileInfo { get; }

		/// <summary>
		/// Gets the length of the lfw file.
		/// </summary>
		public long LengthExBinFile => 0;

		/// <summary>
		/// Gets the power drive system part number.
		/// </summary>
		public string Ekz => this.lfwXmlContentManagement["ProductType"];

		/// <summary>
		/// Gets the firmware version.
		/// </summary>
		public string FwVersion => this.lfwXmlContentManagement["Version"];

		/// <summary>
		/// Gets the model code.
		/// </summary>
		public string Model => "IS";

		/// <summary>
		/// Gets the variant name.
		/// </summary>
		public string Variant => this.lfwXmlContentManagement["ProductType"];

		/// <summary>
		/// Gets the lfw file version.
		/// </summary>
		public int MainVersionFromLfwHeader => 1;

		/// <summary>
		/// Gets the build number of the firmware.
		/// </summary>
		public int BuildNumber => int.TryParse(this.lfwXmlContentManagement["BuildNo"], out var build) ? build : -1;

		/// <summary>
		/// Gets the author name of the firmware.
		/// </summary>
		public string AuthorName => this.lfwXmlContentManagement["Company"];

		/// <summary>
		/// Gets the surname of the author of the firmware.
		/// </summary>
		public string AuthorSurName => this.lfwXmlContentManagement["Department"];

		/// <summary>
		/// Gets the build date of the firmware.
		/// </summary>
		public string BuildDate => this.lfwXmlContentManagement["BuildDate"];

		/// <summary>
		/// Gets the header size.
		/// </summary>
		public uint HeaderSize => 0;

		/// <summary>
		/// Gets the variant name.
		/// </summary>
		public string VariantExtended => this.Variant;

		/// <summary>
		/// Gets the full version of the firmware (V01.30.52.23).
		/// </summary>
		public string FullVersion => this.lfwXmlContentManagement["Version"];

		/// <summary>
		/// Gets the comment of the lfw file.
		/// </summary>
		public string CommentExtended => this.lfwXmlContentManagement["Comment"];

		/// <summary>
		/// Gets the target of the firmware.
		/// </summary>
		public TargetType TargetSystem
		{
			get
			{
				switch (this.Target)
				{
					case ISeriesMotec: return TargetType.MotecS;
					// This display device uses the same firmware target as the motec device.
					case ISeriesMotecBrandlable1: // brandable diplay device --> is the same firmware target as motec
					{
						return TargetType.MotecS;
					}

					case I500Module: return TargetType.I500Module;
				}

				return TargetType.NotAssigned;
			}
		}
		#endregion

		#region Class Altivar Specific Properties
		/// <summary>
		/// Gets a List of available firmware file
		/// </summary>
		public List<LfwXmlFirmwareEntry> FileList => this.lfwXmlFirmwareEntries;
		#endregion

		public void Dispose()
		{
			fs?.Close();
		}

		#region ChassisXml Device Data Objects
		private const string ISeriesMotec = "iSeriesMotec";
		private const string ISeriesMotecBrandlable1 = "ATV350";
		private const string I500Module = "i500Module";
		private readonly FileStream fs;
		#endregion
		private readonly XmlDocument xml;
	}
}
