#region Using
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Model;

#endregion

namespace Lanrovel.Implementations.Firmware
{

	class RawCodeDescription : IRawCodeDescription
    {
		public string ProductFamily { get; set; }

		public int Code { get; set; }

		public int SubCode { get; set; }

		public ItemDataType DataType { get; set; }

		#region members for data item handling

		/// <summary>
		/// Default value
		/// </summary>
		public object Value { get; set; }

		/// <summary>
		/// Property for the direction, which decides, if a code will be downloaded or uploaded.
		/// </summary>
		public bool Direction { get; set; }

		/// <summary>
		/// Class Constructor for init.
		/// </summary>
		public RawCodeDescription()
		{
			// Default to true!
			Direction = true;

			Error = false;
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="RawCodeDescription"/> is error.
		/// </summary>
		/// <value>
		///   <c>true</c> if error; otherwise, <c>false</c>.
		/// </value>
		public bool Error { get; set; }

		/// <summary>
		/// Type of the verification on a download
		/// </summary>
		public CheckType CheckTypeReadResult { get; set; }

		public bool WaitForResult { get; set; }

		/// <summary>
		/// Hide
		/// </summary>
		public bool Hide { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="IRawCodeDescription"/> is display.
		/// </summary>
		/// <value>
		///   <c>true</c> if display; otherwise, <c>false</c>.
		/// </value>
		public bool Display { get; set; }

		/// <summary>
		/// Boolean Flag, wether the Code is a index
		/// </summary>
		public bool IsIndex { get; set; }

		#endregion

		/// <summary>
		/// Is this Code Part of a CodeDescription from the CodeTable
		/// </summary>
		public CodeDescriptionTag CodeDescriptionTag { get; set; }

		public bool HexadecimalDisplay { get; set; }

		/// <summary>
		/// This property allows the specific description to fail.
		/// In this case the complete transfer will not fail even if this communciation
		/// has failed. Typical example: Send a command while the receiver does not acknowledge the
		/// receiption/sending.
		/// 
		/// Preferably used by "Sequence Manager"
		/// </summary>
		public bool AllowedToFail
		{
			get;
			set;
		}

	}
}
