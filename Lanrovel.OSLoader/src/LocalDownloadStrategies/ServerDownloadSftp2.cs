/*
 * Uploads, reads and deletes files on a device over SFTP using SSH.NET's SftpClient. ConnectServer
 * builds the single shared SftpAccess client from password or private-key credentials, and it must
 * succeed before the other methods can work. DisconnectServer ends the session, and
 * ReadFileFromServer reconnects the same client when it has been disconnected. Failures are
 * caught, written to the old-style log with code -420, and reported as false or null rather than
 * thrown. Upload progress goes out as byte increments through IncrementProgress, since
 * UsePercentageProgress is false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Xceed.FileSystem;
using System.IO;
using Lanrovel.Engineering.Firmware.Contracts.Strategies;
using Renci.SshNet;
using System.Text;
using System.Security.Authentication;
using System.Globalization;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.Engineering.Configuration.Contracts.Services;
using Lanrovel.Engineering;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    #region SFTP
    // ***********************************************************************
    // *** Example of an SFTP based low level file transfer                ***
    // ***********************************************************************
    public partial class ServerDownloadSftp2 : IServerDownload
    {
        /// <summary>
        /// Port number SFTP OSLoader 1.13
        /// </summary>
        public const int SftpPortOld = 31855;

        /// <summary>
        /// Port number SFTP OSLoader 1.14
        /// </summary>
        public const int SftpPort = 47877;

        /// <summary>
        /// Default of 3000 ms, used for read and write, and as the connect timeout when
        /// configuration gives no value.
        /// </summary>
        const int SftpTimeout = 3*1000;

        /// <summary>
        /// Constructor
        /// </summary>
        public ServerDownloadSftp2()
        {
            ConnectTimeout = SftpTimeout;

            // If the configuration service is absent, the 3000 ms default stays in place.
            var cfg = SystemManager.GetService<IConfiguration>();

            if (cfg != null)
            {
                // The configured 'OSLoader.SftpTimeout' value replaces only the connect timeout;
                // read and write stay fixed at 3000 ms.
                ConnectTimeout = cfg.GetValue(
                    "OSLoader.SftpTimeout",
                    SftpTimeout);
            }

            ReadTimeout = SftpTimeout;
            WriteTimeout = SftpTimeout;
        }
        
        /// <summary>
        /// Returns the download channel, e.g., OPCUA
        /// </summary>
        public string DownloadCommunication { get { return "SFTP"; } }

        /// <summary>
        /// SFTP access object
        /// </summary>
        SftpClient SftpAccess { get; set; }

        /// <summary>
        /// Connects the server
        /// </summary>
        public bool ConnectServer(string ipAddress, int port, string user, object authenticationObject, 
            int timeout, OldStyleLogFile oldStyleLogFile)
        {
            // A zero or negative timeout falls back to ConnectTimeout. The value is applied only
            // on the key path below, where ConnectionInfo.Timeout takes it in milliseconds, so
            // 3000 means three seconds.
            if (timeout <= 0)
            {
                timeout = ConnectTimeout;
            }

            // Any object that is not an SFftpAuthentication, including null, is logged and
            // rejected before a client is created.
            var authentication = authenticationObject as SFftpAuthentication;
            if (authentication == null)
            {
                oldStyleLogFile?.WriteLogLineInternalError(12,
                    string.Format(CultureInfo.InvariantCulture,
                        "Invalid authentication object"),
                    -420, true);
                return false;
            }

            try
            {
                // Throwing here routes to the outer AuthenticationException handler, which
                // disconnects, logs and returns false.
                if (string.IsNullOrEmpty(user))
                    throw new AuthenticationException("User is empty");

                switch (authentication.Type)
                {
                    case SftpAuthenticationType.Password:
                        // Password login uses the client's own connection defaults, so the timeout
                        // argument has no effect on this path.
                        SftpAccess = new SftpClient(ipAddress, port, user, authentication.AuthenticationPassword);
                        break;

                    case SftpAuthenticationType.SshKey:
                        // The key text is encoded as ASCII into a memory stream, because
                        // PrivateKeyFileEx is built here from a stream plus passphrase.
                        var keyFile = new MemoryStream(Encoding.ASCII.GetBytes(authentication.PrivateKey));
                        // PrivateKeyFileEx moves ssh-rsa to the end of its host key algorithm
                        // list, so the other algorithms come first.
                        var key = new PrivateKeyFileEx(keyFile, authentication.Passphrase);
                        var keyFiles = new IPrivateKeySource[] { key };
                        // The key has already been read by the constructor, so the stream is
                        // closed before connecting.
                        keyFile.Close();

                        // Logs each host key algorithm name of the reordered list, one line per
                        // algorithm.
                        foreach (var hka in keyFiles[0].HostKeyAlgorithms)
                        {
                            oldStyleLogFile.WriteLogLine(99, 8, DateTime.Now, "HostKeyAlgorithm: " + hka.Name);
                        }

                        // Both password authentication, using the passphrase, and private-key
                        // authentication are offered for the same user.
                        var authenticationMethods = new List<AuthenticationMethod>();
                        authenticationMethods.Add(new PasswordAuthenticationMethod(user, authentication.Passphrase));
                        authenticationMethods.Add(new PrivateKeyAuthenticationMethod(user, keyFiles));
                        var connectionInfo = new ConnectionInfo(
                            ipAddress, port, user,
                            authenticationMethods.ToArray())
                        {
                            Timeout = new TimeSpan(0, 0, 0, 0, timeout)
                        };
                        SftpAccess = new SftpClient(connectionInfo);
                        break;
                    default:
                        throw new AuthenticationException("Authentication Type is invalid");
                }

                try
                {
                    // The handler is attached before Connect, so errors raised during the session
                    // are sent to the console.
                    SftpAccess.ErrorOccurred += SftpAccess_ErrorOccurred;
                    SftpAccess.Connect();
                    // After a successful connect, the negotiated encryption, MAC, host key and key
                    // exchange algorithms are logged.
                    oldStyleLogFile.WriteLogLine(99, 8, DateTime.Now,
                        "ClientEncryption: " + SftpAccess.ConnectionInfo.CurrentClientEncryption +
                        " - ClientHmacAlgorithm: " + SftpAccess.ConnectionInfo.CurrentClientHmacAlgorithm +
                        " -  HostKeyAlgorithm: " + SftpAccess.ConnectionInfo.CurrentHostKeyAlgorithm +
                        " -  KeyExchangeAlgorithm: " + SftpAccess.ConnectionInfo.CurrentKeyExchangeAlgorithm +
                        " - ServerEncryption: " + SftpAccess.ConnectionInfo.CurrentServerEncryption);
                }
                catch (System.Net.Sockets.SocketException se)
                {
                    // A refused or unreachable endpoint is logged with code -420 and reported as
                    // false.
                    oldStyleLogFile?.WriteLogLineInternalError(12,
                        string.Format(CultureInfo.InvariantCulture,
                            "SocketException: {0}", se.Message),
                        -420, true);
                    return false;
                }
                catch (Renci.SshNet.Common.SshConnectionException ce)
                {
                    oldStyleLogFile?.WriteLogLineInternalError(12,
                        string.Format(CultureInfo.InvariantCulture, 
                            "ConnectionException: {0}", ce.Message),
                        -420, true);
                    return false;
                }
                catch (Renci.SshNet.Common.SshAuthenticationException ae)
                {
                    // This is SSH.NET's own authentication exception, such as rejected
                    // credentials; it is separate from the System.Security.Authentication type
                    // thrown above.
                    oldStyleLogFile?.WriteLogLineInternalError(12,
                        string.Format(CultureInfo.InvariantCulture,
                        "AuthenticationException: {0}", ae.Message),
                        -420, true);
                    return false;
                }
                // A client that still reports not connected after Connect is treated as a failure
                // with the same -420 code.
                if (!SftpAccess.IsConnected)
                {
                    oldStyleLogFile?.WriteLogLineInternalError(12,
                        string.Format(CultureInfo.InvariantCulture,
                            "Unexpected value: {0}", -420),
                        -420, true);
                    return false;
                }
            }
            catch (AuthenticationException e)
            {
                // SftpAccess may still be null here if the exception was thrown before a client
                // was built.
                SftpAccess?.Disconnect();
                oldStyleLogFile?.WriteLogLineInternalError(12,
                    string.Format(CultureInfo.InvariantCulture,
                        "AuthenticationException: {0}", e.Message),
                    -420, true);
                return false;
            }
            catch (Exception e)
            {
                // Any other exception, such as a key that cannot be parsed, is logged and gives
                // false.
                SftpAccess?.Disconnect();
                oldStyleLogFile?.WriteLogLineInternalError(12,
                    string.Format(CultureInfo.InvariantCulture,
                        "Exception: {0}", e.Message),
                    -420, true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Subscribed in ConnectServer; it only prints the exception to the console, so these
        /// errors do not reach the log file.
        /// </summary>
        void SftpAccess_ErrorOccurred(object sender, Renci.SshNet.Common.ExceptionEventArgs e)
        {
            Console.WriteLine(e.Exception);
        }

        /// <summary>
        /// Closes the connection to the SFTP server
        /// </summary>
        public void DisconnectServer()
        {
            // Disconnects only a live client, so calling it twice or before ConnectServer does
            // nothing.
            if( SftpAccess!=null && SftpAccess.IsConnected)
                SftpAccess?.Disconnect();
        }

        /// <summary>
        /// Deletes the indicated path on the server
        /// </summary>
        public bool EraseFolder(string targetDir, string folderPath, int timeout, bool recursive)
        {
            // Relies on a client created by ConnectServer; the timeout and recursive arguments are
            // not used.
            if (!SftpAccess.IsConnected)
                return false;

            try
            {
                // Paths are joined with '/', so 'data' and 'old' give 'data/old'.
                string fName = targetDir + "/" + folderPath;

                // Any failure, including a missing path, yields false without logging.
                SftpAccess.Delete(fName);
                return true;
            }
            catch (Renci.SshNet.Common.SshConnectionException)
            {
                return false;
            }
            catch (Renci.SshNet.Common.SftpPathNotFoundException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a file from Server
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="fileName"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public AbstractFile ReadFileFromServer(string filePath, string fileName, int timeout, OldStyleLogFile oldStyleLogFile)
        {
            // Null until ConnectServer has created a client.
            if (SftpAccess == null)
            {
                return null;
            }

            try
            {
                // The download closes the session before the device programs; the device's log is
                // read after that, on a new session of the same client.
                if (!SftpAccess.IsConnected)
                {
                    SftpAccess.Connect();
                }

                // The whole file is buffered in an in-memory Xceed file, which is handed to the
                // caller.
                var memoryFile = new MemoryFile();

                var stream = memoryFile.CreateWrite();
                SftpAccess.DownloadFile(filePath + "/" + fileName, stream);

                stream.Close();

                return memoryFile;
            }
            catch (Renci.SshNet.Common.SshConnectionException ce)
            {
                // Failures are logged with code -420 and return null, so callers must check for
                // null.
                oldStyleLogFile?.WriteLogLineInternalError(12,
                    string.Format(CultureInfo.InvariantCulture,
                        "ConnectionException: {0}", ce.Message),
                    -420, true);
                return null;
            }
            catch (Renci.SshNet.Common.SftpPermissionDeniedException pe)
            {
                oldStyleLogFile?.WriteLogLineInternalError(12,
                    string.Format(CultureInfo.InvariantCulture,
                        "PermissionDeniedException: {0}", pe.Message),
                    -420, true);
                return null;
            }
            catch (Exception e)
            {
                oldStyleLogFile?.WriteLogLineInternalError(12,
                    string.Format(CultureInfo.InvariantCulture,
                        "Exception: {0}", e.Message),
                    -420, true);
                return null;
            }
        }

        /// <summary>
        /// Write file data from memory to server at indicated location
        /// </summary>
        public bool WriteMemoryDataToServer(Stream memory, string targetDir, string relativeTargetPath, 
            string targetFileName, int timeout, OldStyleLogFile oldStyleLogFile)
        {
            // These locals are captured by the progress callback, which turns SSH.NET's running
            // byte totals into increments.
            long uploadedBytes = 0;
            long lastValue = 0;
            // Requires a connected client; unlike ReadFileFromServer, this method does not
            // reconnect.
            if (!SftpAccess.IsConnected)
            {
                return false;
            }
            try
            {
                // The upload target is targetDir + '/' + targetFileName; relativeTargetPath and
                // timeout are not used.
                string fileName = targetDir + "/" + targetFileName;


                // upload
                SftpAccess.UploadFile(memory, fileName, uploaded =>
                {
                    // The callback reports total bytes sent so far. For example, reports of 32768
                    // then 65536 raise IncrementProgress with 32768 each time.
                    uploadedBytes = (long)uploaded;
                    IncrementProgress?.Invoke(this, uploadedBytes-lastValue);
                    lastValue = uploadedBytes;
                });
            }
            catch (Renci.SshNet.Common.SshConnectionException ce)
            {
                oldStyleLogFile?.WriteLogLineInternalError(12,
                    string.Format(CultureInfo.InvariantCulture,
                        "ConnectionException: {0}", ce.Message),
                    -420, true);
                return false;
            }
            catch (Renci.SshNet.Common.SftpPermissionDeniedException pe)
            {
                oldStyleLogFile?.WriteLogLineInternalError(12,
                    string.Format(CultureInfo.InvariantCulture,
                        "PermissionDeniedException: {0}", pe.Message),
                    -420, true);
                return false;
            }
            catch (Exception e)
            {
                oldStyleLogFile?.WriteLogLineInternalError(12,
                    string.Format(CultureInfo.InvariantCulture,
                        "Exception: {0}", e.Message),
                    -420, true);
                return false;
            }
            // True only when UploadFile returned without an exception.
            return true;
        }

        /// <summary>
        /// True, if the firmware finalization uses percentage progress
        /// </summary>
        public bool UsePercentageProgress { get { return false; } }

        /// <summary>
        /// If 'UseDataLikeInSoft204 is false, this event is triggered for the percentage progress bar
        /// </summary>
        public EventHandler<int> PercentageProgress { get; set; }

        /// <summary>
        /// If 'UseDataLikeInSoft204 is true, this event is triggered for the progress bar
        /// </summary>
        public EventHandler<long> IncrementProgress { get; set; }

        /// <summary>
        /// Set once in the constructor, either from configuration or from the 3000 ms default.
        /// </summary>
        public int ConnectTimeout { get; }

        public int ReadTimeout { get; }

        public int WriteTimeout { get; }
    }
    #endregion
}
