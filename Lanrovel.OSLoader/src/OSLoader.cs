#region OSLoader

namespace Lanrovel.OSLoader
{
	using System;
	using System.IO.Ports;
	using System.Linq;
	using System.Security.Cryptography;
	using Engineering;
	using Engineering.Certificates.Contracts;
	using Engineering.Communication.Contracts.Model;


	using Engineering.EasyLicense.Implementations;

	using Engineering.Firmware.Contracts.Model;
	using Engineering.Firmware.Contracts.Strategies;
	using Engineering.GuiSupport.Implementations;
	using Engineering.Infrastructure.ProgressNotification;

	using LocalBatchValidationStrategies;
	using Microsoft.Practices.Unity;
	using OSLExe;


	using Graphics = System.Drawing.Graphics;

	/// <summary>
	/// delegate which is called once communication type was specified.
	/// Only for the case Adapter, the firware won't be set and the
	/// corresponding checks are to be called in OSLExetrun.
	/// </summary>
	/// <param name="way2Communicate">
	/// Identifier for communication type.
	/// </param>
	/// <param name="firmware">Buffer with firmware.</param>
	public delegate void DownloadCommunicationEventHandler(string way2Communicate, IFirmware firmware);

	/// <summary>
	/// This delegate is called when to start the download, otherwise an empty download callback.
	/// </summary>
	/// <param name="ip">IP or com number.</param>
	/// <param name="done">
	/// Download succeded true,otherwise false.
	/// </param>
	/// <param name="exitCode">The exit code.</param>
	/// <param name="log">The log.</param>
	public delegate void DownloadCallbackEventHandler(string ip, bool done, int exitCode, string log);

	/// <summary>
	/// Server IP and user data hae changed.
	/// </summary>
	/// <param name="check">
	/// true: values in mail, port, baudrate,check values change port,otherwise false.
	/// </param>
	/// <param name="index">
	/// 1: mail, 2: port 3: baudrate,4: check values change port.
	/// </param>
	/// <param name="ip">IP or mail.</param>
	/// <param name="ipTo">
	/// New IP. Only relevant, if changing the IP
	/// </param>
	/// <param name="user">User string.</param>
	/// <param name="password">Password.</param>
	/// <param name="message">Message.</param>
	public delegate void ContentChangedEventHandler(
		bool check, int index, string ip, string ipTo, string user, string password, string message = "");


	#endregion


	/// <summary>
	/// Enum to encode the reason for not passing the device into the other version.
	/// These values are used to define the order of priorities when negating the reason,
	/// so be careful when changing them.
	/// </summary>
	public enum CannotBeExchangedReason
	{
		/// <summary>
		/// None of the below.
		/// </summary>
		None,

		/// <summary>
		/// Initial version is higher than the one in the other directory.
		/// </summary>
		InitialVersionHigher,

		/// <summary>
		/// The major version numbers differ.
		/// </summary>
		MajorVersionDiffers,

		/// <summary>
		/// The new version is not valid.
		/// </summary>
		VersionInvalid
	}

	/// <summary>
	/// Property codes for a read result. CNoProp is 0 and the rest count up from 1 in the order
	/// declared.
	/// </summary>
	internal enum ReturnProps
	{
		/// <summary>
		/// Currently no properties are used.
		/// </summary>
		CNoProp = 0,

		/// <summary>
		/// Error reading the bootfield (for the case inuse is set).
		/// </summary>
		CInUse,

		/// <summary>
		/// Error reading the NLSO ROM-Range (for the case not supplied from device
		/// is set).
		/// </summary>
		CNotSuppliedFromDevice,

		/// <summary>
		/// Error not a Lanrovel device (for the case the device is non Lanrovel
		/// device is set).
		/// </summary>
		CNonLanrovelDevice,

		/// <summary>
		/// Error EEPROM not readable (80.x supply ekz).
		/// </summary>
		CEePromNotReadable,
	}

	/// <summary>
	/// Explicit numbers fix each code check error value, so reordering members keeps the values,
	/// but changing a number changes what callers see.
	/// </summary>
	internal enum CodeCheckErrors
	{
		/// <summary>
		/// No error
		/// </summary>
		None = 0,

		/// <summary>
		/// Invalid firmware (no device type)
		/// </summary>
		InvalidFirmware = 1,

		/// <summary>
		/// Argument exception (execption check)
		/// </summary>
		ArgumentException = 2,

		/// <summary>
		/// Type key code check failed
		/// </summary>
		TypeKeyCheck = 3,

		/// <summary>
		/// Type key is missing
		/// </summary>
		TypeKeyMissing = 4,

		/// <summary>
		/// Firmware version code check failed
		/// </summary>
		FirmwareVersionCheck = 5,

		/// <summary>
		/// Firmware verson is missing
		/// </summary>
		FirmwareVersionMissing = 6,

		/// <summary>
		/// Firmware version format
		/// </summary>
		FirmwareVersionFormat = 7,

		/// <summary>
		/// Ethernet module version check failed
		/// </summary>
		EthernetModuleVersionCheck = 8,

		/// <summary>
		/// Ethernet module version is missing
		/// </summary>
		EthernetModuleVersionMissing = 9,

		/// <summary>
		/// Hardware revision code check failed
		/// </summary>
		HwRevisionCheck = 10,

		/// <summary>
		/// Hardware revision is missing
		/// </summary>
		HwRevisionMissing = 11,

		/// <summary>
		/// Hardware IO code check failed
		/// </summary>
		HardwareIoCheck = 12,

		/// <summary>
		/// Hardware IO is to low due security patch for e.g. Disable Hardware
		/// </summary>
		HardwareModuleOutdated = 13
	}
}
