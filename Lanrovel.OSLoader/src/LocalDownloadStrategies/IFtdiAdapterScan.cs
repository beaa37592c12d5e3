using Lanrovel.Engineering;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
	/// <summary>
	/// The FTDI adapter scan interface.
	/// </summary>
	public interface IFtdiAdapterScan
	{
		/// <summary>
		/// Gets the status.
		/// </summary>
		/// <value>The status.</value>
		uint Status { get; }

		/// <summary>
		/// Gets the serial number.
		/// </summary>
		/// <value>The serial number.</value>
		ReadOnlyCollection<string> SerialNumber { get; }

		/// <summary>
		/// Gets the properties.
		/// </summary>
		/// <value>The properties.</value>
		ReadOnlyCollection<uint> Properties { get; }

		/// <summary>
		/// Gets the vendor.
		/// </summary>
		/// <value>The vendor.</value>
		ReadOnlyCollection<string> Vendor { get; }
	}
}
