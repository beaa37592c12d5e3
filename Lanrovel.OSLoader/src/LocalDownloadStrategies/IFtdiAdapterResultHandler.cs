using Lanrovel.Engineering;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
	/// <summary>
	/// FTDI Adapter handler
	/// </summary>
	public interface IFtdiAdapterResultHandler
	{
		/// <summary>
		/// Gets the value, which is number of transfered bytes.
		/// </summary>
		/// <value>Number of transfered bytes.</value>
		uint Value { get; }

		/// <summary>
		/// Gets the status.
		/// Shall be <c>FTDI_STATUS_OK</c> in normal cases.
		/// </summary>
		/// <value>The status.</value>
		uint Status { get; }

		/// <summary>
		/// Gets the data from transfers.
		/// </summary>
		/// <value>The data.</value>
		ReadOnlyCollection<byte> Data { get; }
	}
}
