using System;
using System.IO;
using Xceed.FileSystem;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
	/// <summary>
	/// Interface for server communications.
	/// </summary>
	public interface IServerDownload
	{
		/// <summary>
		/// Gets the download communication type.
		/// </summary>
		/// <value>
		/// The download communication type.
		/// </value>
		string DownloadCommunication { get; }

		/// <summary>
		/// Connects to the server.
		/// </summary>
		/// <param name="ipAddress">The ip address.</param>
		/// <param name="port">The port.</param>
		/// <param name="user">The user.</param>
		/// <param name="authenticationObject">The authentication object.</param>
		/// <param name="timeout">The timeout.</param>
		/// <param name="oldStyleLogFile">The old style log file.</param>
		/// <returns>true, if any connection was possible.</returns>
		bool ConnectServer(string ipAddress, int port, string user, object authenticationObject, int timeout, OldStyleLogFile oldStyleLogFile);

		/// <summary>
		/// Disconnects server connection.
		/// </summary>
		void DisconnectServer();

		/// <summary>
		/// Erases the given folder in the cloud.
		/// </summary>
		/// <param name="targetDir">The target dir.</param>
		/// <param name="folderPath">The folder path.</param>
		/// <param name="timeout">The timeout.</param>
		/// <param name="recursive">if set to <c>true</c> [recursive].</param>
		/// <returns>true, if erase action successful</returns>
		bool EraseFolder(string targetDir, string folderPath, int timeout, bool recursive);

		/// <summary>
		/// Reads a file from the FTP server via Xceed FTP interface.
		/// </summary>
		/// <param name="filePath">The file path.</param>
		/// <param name="fileName">The file name.</param>
		/// <param name="timeout">The timeout.</param>
		/// <param name="oldStyleLogFile">The old style log file.</param>
		/// <returns>Abstract file of the desired file from server if success, otherwise null</returns>
		AbstractFile ReadFileFromServer(string filePath, string fileName, int timeout, OldStyleLogFile oldStyleLogFile);

		/// <summary>
		/// Writes the memory data to the given target directory on the server with the format targetDir/relativeTargetPath/targetFileName
		/// </summary>
		/// <param name="memory">The memory stream which shall be written on the server.</param>
		/// <param name="targetDir">The target dir.</param>
		/// <param name="relativeTargetPath">The relative target path.</param>
		/// <param name="targetFileName">Name of the target file.</param>
		/// <param name="timeout">The timeout.</param>
		/// <param name="oldStyleLogFile">The old style log file.</param>
		/// <returns>true, if write process successful, otherwise false</returns>
		bool WriteMemoryDataToServer(Stream memory, string targetDir, string relativeTargetPath, string targetFileName, int timeout, OldStyleLogFile oldStyleLogFile);

		/// <summary>
		/// Writes the given file on server via FTP using Xceed.
		/// </summary>
		/// <param name="targetDir">The target dir.</param>
		/// <param name="filePath">The file path.</param>
		/// <param name="timeout">The timeout.</param>
		/// <param name="oldStyleLogFile">The old style log file.</param>
		/// <returns>
		/// true, if write was successful otherwise false
		/// </returns>
		bool WriteFileToServer(string targetDir, string filePath, int timeout, OldStyleLogFile oldStyleLogFile);

		/// <summary>
		/// Gets a value indicating whether [use percentage progress].
		/// </summary>
		/// <value>
		/// <c>true</c> if [use percentage progress]; otherwise, <c>false</c>.
		/// </value>
		bool UsePercentageProgress { get; }

		/// <summary>
		/// Gets or sets the percentage progress event.
		/// </summary>
		/// <value>
		/// The percentage progress.
		/// </value>
		EventHandler<int> PercentageProgress { get; set; }

		/// <summary>
		/// Gets or sets the increment progress event.
		/// </summary>
		/// <value>
		/// The increment progress.
		/// </value>
		EventHandler<long> IncrementProgress { get; set; }

		/// <summary>
		/// Gets the connect timeout.
		/// </summary>
		/// <value>
		/// The connect timeout.
		/// </value>
		int ConnectTimeout { get; }

		/// <summary>
		/// Gets the read timeout.
		/// </summary>
		/// <value>
		/// The read timeout.
		/// </value>
		int ReadTimeout { get; }

		/// <summary>
		/// Gets the write timeout.
		/// </summary>
		/// <value>
		/// The write timeout.
		/// </value>
		int WriteTimeout { get; }
	}
}
