using Lanrovel.Engineering;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
	/// <summary>
	/// Interface for the communication adapter
	/// </summary>
	public interface IBootProtocolCommunicationAdapter
	{
		/// <summary>
		/// Opens the specified com port.
		/// </summary>
		/// <param name="serialNo">The com port serial number.</param>
		/// <returns>Error of open procedure.</returns>
		/// <exception cref="LzzException">LinksLinkDriverUartIdentificationSerialIdNotAvailable, LinksLinkDriverUartIdentificationNoAdapterAvailable</exception>
		int Open(string serialNo);

		/// <summary>
		/// Close this instance.
		/// </summary>
		/// <returns>Error of closing procedure.</returns>
		int Close();

		/// <summary>
		/// Reads the specified bytes to read.
		/// </summary>
		/// <param name="bytesToRead">Max. number of bytes to read.</param>
		/// <returns>FTDI Result handler, which includes the status, value and data.</returns>
		IFtdiAdapterResultHandler Read(uint bytesToRead);

		/// <summary>
		/// Writes the given buffer content.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="bytesToWrite">The bytes to write.</param>
		/// <returns>FTDI Result handler, which includes the status, value.</returns>
		IFtdiAdapterResultHandler Write(byte[] buffer, int bytesToWrite);

		/// <summary>
		/// Configures read and write timeouts.
		/// </summary>
		/// <param name="readTimeout">The read timeout in ms.</param>
		/// <param name="writeTimeout">The write timeout in ms.</param>
		/// <returns>Success of setting.</returns>
		bool SetReadWriteTimeouts(uint readTimeout, uint writeTimeout);

		/// <summary>
		/// Configures the baudrate.
		/// </summary>
		/// <param name="baudRate">The baud rate.</param>
		/// <returns>Success of setting.</returns>
		bool SetFlowCtrl(uint baudRate);

		/// <summary>
		/// Clears the RX buffer.
		/// </summary>
		/// <returns>Success of operation.</returns>
		bool ClearRxBuffer();
	}
}
