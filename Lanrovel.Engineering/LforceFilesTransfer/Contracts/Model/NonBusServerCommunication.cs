namespace Lanrovel.Engineering.LforceFilesTransfer.Contracts.Model
{
    /// <summary>How project files reach a device.</summary>
    public enum NonBusServerCommunication
    {
        /// <summary>Through the bus server's file services of the device's connection.</summary>
        BusServer,

        /// <summary>To the device's FTP server.</summary>
        Ftp,

        /// <summary>Into a local folder.</summary>
        Local,

        /// <summary>Through the device's own connection by the download strategy.</summary>
        ViaSslc,
    }
}
