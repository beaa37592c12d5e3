using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;

namespace Lanrovel.OSLoader.Contracts
{
	/// <summary>
	/// Wrapper class to extend DriveInfo with the IsUsb property. With this it is possible to check if a drive is connected by USB.
	/// </summary>
	public class DriveInfoEx
	{
		/// <summary>
		/// The current DriveInfo (unknown construction.)
		/// </summary>
		public DriveInfo DrvInfo { get; internal set; }
		#region IsUsb

		/// <summary>
		/// Flag, if drive is an usb drive or not. (unknown construction)
		/// </summary>
		public bool IsUsb
		{
			// Each read of a removable drive runs a new WMI query, so the result reflects the
			// drives connected right now, at the cost of a full scan.
			get
			{
				// Both conditions must hold: a removable drive whose root, such as "E:\", appears
				// among the logical disks on a USB disk drive.
				return this.DrvInfo.DriveType == DriveType.Removable && this.GetUsbDrivesLetters().Contains(this.DrvInfo.RootDirectory.Name);
			}
		}
		#endregion
		#region c'tor

		/// <summary>
		/// Initializes a new instance of the <see cref="DriveInfoEx"/> class.
		/// </summary>
		/// <param name="drvInfo">The DrvInfo.</param>
		public DriveInfoEx(DriveInfo drvInfo)
		{
			this.DrvInfo = drvInfo;
		}
		#endregion

		#region private methods

		/// <summary>
		/// Returns all drive letters of connected usb drives.
		/// </summary>
		/// <returns>The list of connected UsbDrives.</returns>
		private IEnumerable<string> GetUsbDrivesLetters()
		{
			List<string> usbLetters = new List<string>();

			// Walks disk drive to partition to logical disk. A Name of "E:" becomes "E:\" so it
			// matches DriveInfo.RootDirectory.Name.
			ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("select * from Win32_DiskDrive WHERE InterfaceType='USB'");

			foreach (ManagementObject mo1 in moSearcher.Get())
			{
				foreach (ManagementBaseObject obj in mo1.GetRelated("Win32_DiskPartition"))
				{
					if (obj is ManagementObject partition)
					{
						foreach (ManagementObject obj1 in partition.GetRelated("Win32_LogicalDisk"))
						{
							if (obj1 != null)
							{
								usbLetters.Add($"{obj1["Name"]}{"\\"}");
							}
						}
					}
				}
			}

			return usbLetters;
		}
		#endregion
	}
}
