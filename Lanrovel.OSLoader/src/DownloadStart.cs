using System;
using System.Collections.Generic;
using System.IO;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Configuration.Contracts.Services;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Services;
using Lanrovel.Engineering.Firmware.Contracts.Strategies;
using Lanrovel.OSLoader.LocalDownloadStrategies;
using Lanrovel.OSLoader.Properties;

namespace Lanrovel.OSLoader
{
    /// <summary>
    /// Loads a firmware into a device once it was checked, for the batch run and the wizard's
    /// download window: the strategy that <see cref="CommunicationHelper.GetFirmwareDownloadStrategy"/>
    /// picks is connected to the device (a file transfer by the kind of connection, a boot loader by
    /// the diagnosis adapter's serial number, a GlobalDrive by its COM port and baud rates) and downloads.
    /// </summary>
    internal static class DownloadStart
    {
        /// <summary>
        /// Downloads the firmware to the device the connection id names (an address, or a folder for
        /// a data medium) and gives the return code: NoError, the connection type's ConnectionLost
        /// when the device is not reached, GeneralReplaceFailed when the download fails.
        /// </summary>
        /// <param name="login">User and password of the file transfer (FTP, SFTP, OPC UA); may be null.</param>
        /// <param name="resetTimeout">Seconds a device may take to come back after its restart; none when 0 or less.</param>
        /// <param name="onlineValues">The values the check read from the device (its version picks the SFTP port).</param>
        /// <param name="observe">Subscribes to the strategy's progress and messages before it downloads.</param>
        /// <param name="baudRateBootstrap">A GlobalDrive's baud rate from its reset on.</param>
        /// <param name="baudRateTransfer">A GlobalDrive's baud rate of the image's transfer.</param>
        public static int Run(IFirmware firmware, string communicationType, string connectionId, Credentials login, int resetTimeout,
            IDictionary<CodeDescriptionTag, object> onlineValues, Action<IFirmwareDownload> observe = null, int baudRateBootstrap = 0, int baudRateTransfer = 0)
        {
            IFirmwareProvider provider = SystemManager.GetService<IFirmwareProvider>();
            IConfiguration configuration = SystemManager.GetService<IConfiguration>();
            IFirmwareDownload download = CommunicationHelper.GetFirmwareDownloadStrategy(firmware, communicationType, provider);
            if (download == null)
            {
                FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(0, string.Format(Resources.Download_NoStrategy, communicationType), (int)ReturnCode.FtUnknown);
                return (int)ReturnCode.FtUnknown;
            }

            try
            {
                if (download is IFirmwareDownloadTransferConnect transfer)
                {
                    // A controller takes files over SFTP unless FTP is named.
                    string type = CommunicationHelper.ElementalCommunicationDefine(communicationType);
                    string transferType = communicationType == "Controller_FTP" ? "FTP" : type == "Controller" || type == "ControllerNew" ? "SFTP" : type;
                    IResult<IDictionary<ConnectionResultType, object>> connected = transfer.Connect(communicationType, connectionId, null,
                        login?.Username, Authentication(transferType, login, onlineValues, configuration), null);
                    if (connected.HasError)
                    {
                        FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(0, string.Format(Resources.Download_NotConnected, connectionId, connected.ErrorObject), 0);
                        return ConnectionLost(transferType);
                    }
                }
                else if ((download is IFirmwareDownloadConnect8400 bootLoader && !bootLoader.Connect(connectionId))
                    || (download is IFirmwareDownloadConnectGlobalDrive comPort && !comPort.Connect(connectionId, baudRateBootstrap, baudRateTransfer, string.Empty, true)))
                {
                    // The boot loader is reached through the diagnosis adapter of this serial number;
                    // a GlobalDrive through this COM port, reset by DTR.
                    FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(0, string.Format(Resources.Download_NotConnected, connectionId, string.Empty), 0);
                    return ConnectionLost(CommunicationHelper.ElementalCommunicationDefine(communicationType));
                }

                Dictionary<string, int> timeouts = CommunicationHelper.GetTimeouts(firmware, configuration);
                if (resetTimeout > 0)
                {
                    timeouts = CommunicationHelper.AddTimeout(timeouts, "ResetConnectionTimeout", resetTimeout);
                }

                observe?.Invoke(download);

                if (download.Download(firmware, timeouts, login))
                {
                    FirmwareLoaderStartUp.LogFile.WriteLogLineInternalInfo(0, string.Format(Resources.Download_Done, connectionId), 0);
                    return (int)ReturnCode.NoError;
                }

                FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(0, string.Format(Resources.Download_Failed, connectionId, download.LastError), (int)ReturnCode.GeneralReplaceFailed);
                return (int)ReturnCode.GeneralReplaceFailed;
            }
            finally
            {
                if (download is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
        }

        /// <summary>
        /// The login of the file transfer. SFTP: the port of the device's version (the setting
        /// OSLoader.SftpPort overrides it), by the key in the file the setting OSLoader.SftpKeyFile
        /// names with the passphrase of OSLoader.SftpPassphrase, else by the password given or the
        /// setting OSLoader.SftpPassword.
        /// </summary>
        private static IAuthenticationObject Authentication(string type, Credentials login, IDictionary<CodeDescriptionTag, object> onlineValues, IConfiguration configuration)
        {
            var authentication = new SFftpAuthentication { Type = SftpAuthenticationType.Password, AuthenticationPassword = login?.Password };
            if (type != "SFTP")
            {
                return authentication;
            }

            authentication.Port = configuration.GetValue("OSLoader.SftpPort",
                CommunicationHelper.UseOldPort(onlineValues) ? ServerDownloadSftp2.SftpPortOld : ServerDownloadSftp2.SftpPort);
            string keyFile = configuration.GetValue("OSLoader.SftpKeyFile", string.Empty);
            if (!string.IsNullOrEmpty(keyFile))
            {
                authentication.Type = SftpAuthenticationType.SshKey;
                authentication.PrivateKey = File.ReadAllText(keyFile);
                authentication.Passphrase = configuration.GetValue("OSLoader.SftpPassphrase", string.Empty);
            }
            else if (string.IsNullOrEmpty(authentication.AuthenticationPassword))
            {
                authentication.AuthenticationPassword = configuration.GetValue("OSLoader.SftpPassword", string.Empty);
            }

            return authentication;
        }

        /// <summary>The code of a device that is not reached, by the kind of connection, as the check gives it.</summary>
        private static int ConnectionLost(string type)
        {
            switch (type)
            {
                case "FTP": return (int)ReturnCode.FtpConnectionLost;
                case "OPCUA": return (int)ReturnCode.OpcUaConnectionLost;
                case "SFTP": return (int)ReturnCode.SftpConnectionLost;
                case "SoltanoEthernet": return (int)ReturnCode.SoltanoEthernetConnectionLost;
                default: return (int)ReturnCode.UsbConnectionLost;
            }
        }
    }
}
