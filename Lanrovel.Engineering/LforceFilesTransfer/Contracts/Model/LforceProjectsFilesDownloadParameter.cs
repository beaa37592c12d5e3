/*
 * Describes how project files are to be downloaded, using one of three modes chosen by the
 * constructor: through the bus server, to a device's FTP server, or into a local folder. Each
 * constructor sets DownloadCommunication and only the properties of its own mode. All other
 * properties keep their defaults (null, 0 or false), so a reader must check DownloadCommunication
 * before trusting any of them.
 */
using Lanrovel.Engineering.ApplicationData.Contracts.Model;

namespace Lanrovel.Engineering.LforceFilesTransfer.Contracts.Model
{
    public class LforceProjectsFilesDownloadParameter : ILforceProjectsFilesDownloadParameter
    {
        /// <summary>Through the bus server, as the application of that number.</summary>
        public LforceProjectsFilesDownloadParameter(uint applicationNumber)
        {
            this.DownloadCommunication = NonBusServerCommunication.BusServer;
            this.ApplicationNumber = applicationNumber;
        }

        /// <summary>To the device's FTP server, with a backup of its files where backUp is set.</summary>
        public LforceProjectsFilesDownloadParameter(string ip, string user, string password, bool backUp, IDataContentDescription backUpData)
        {
            this.DownloadCommunication = NonBusServerCommunication.Ftp;
            this.Ip = ip;
            this.User = user;
            this.Authentication = password;
            this.BackUp = backUp;
            this.BackUpData = backUpData;
        }

        /// <summary>Into the local folder.</summary>
        public LforceProjectsFilesDownloadParameter(string ip, string localPath)
        {
            this.DownloadCommunication = NonBusServerCommunication.Local;
            this.Ip = ip;
            this.LocalPath = localPath;
        }

        public NonBusServerCommunication DownloadCommunication { get; }

        public uint ApplicationNumber { get; }

        public string Ip { get; }

        public string User { get; }

        /// <summary>
        /// Holds the password string passed to the FTP constructor; it stays null for the
        /// bus-server and local modes.
        /// </summary>
        public object Authentication { get; }

        public bool BackUp { get; }

        public IDataContentDescription BackUpData { get; }

        public string LocalPath { get; }
    }
}
