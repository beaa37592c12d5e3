using Lanrovel.Engineering.ApplicationData.Contracts.Model;

namespace Lanrovel.Engineering.LforceFilesTransfer.Contracts.Model
{
    /// <summary>Where and how project files are downloaded.</summary>
    public interface ILforceProjectsFilesDownloadParameter
    {
        NonBusServerCommunication DownloadCommunication { get; }

        /// <summary>The application's number on the device (bus server).</summary>
        uint ApplicationNumber { get; }

        /// <summary>The device's address (FTP), with a port where it is not the default.</summary>
        string Ip { get; }

        string User { get; }

        /// <summary>The user's password.</summary>
        object Authentication { get; }

        /// <summary>Whether the files on the device are saved in a backup before they are replaced (FTP).</summary>
        bool BackUp { get; }

        IDataContentDescription BackUpData { get; }

        /// <summary>The local folder that takes the files.</summary>
        string LocalPath { get; }
    }
}
