using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Forms;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Certificates.Contracts;
using Lanrovel.Engineering.Certificates.Gui.Views;
using Lanrovel.Engineering.Certificates.Gui.ViewModels;
using Lanrovel.Engineering.Configuration.Contracts.Services;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Services;
using Lanrovel.Engineering.Customization.Contracts.Services;
using Lanrovel.Engineering.Device;
using Lanrovel.Engineering.Firmware.Contracts.IoTraceCodes;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Services;
using Lanrovel.Engineering.Firmware.Contracts.Strategies;
using Lanrovel.Engineering.WpfInfrastructure;
using Lanrovel.OpcUaClient.Errors;
using Lanrovel.OSLoader.LocalDownloadStrategies;
using Lanrovel.OSLoader.Properties;

namespace Lanrovel.OSLoader
{
    internal static class CommunicationHelper
    {
        /// <summary>
        /// Delegate for the FTP progress event
        /// progress = 0...100 percent
        /// </summary>
        /// <param name="progress"></param>
        public delegate void FtpTransferProgress(uint progress);

        /// <summary>
        /// FTP progress event
        /// </summary>
        public static FtpTransferProgress FtpProgress;

        #region Local fields

        /// <summary>
        /// Channels opened by OpenConnection, keyed by "channelName_connectionId" (channel "EASY
        /// USB" with id "1" gives "EASY USB_1"). connectionManagement uses the same key, and the
        /// single-parameter methods need an entry in both dictionaries. Entries leave only through
        /// CloseConnection with deep set.
        /// </summary>
        private static readonly Dictionary<string, IChannel> channelManagement = new Dictionary<string, IChannel>();
        /// <summary>
        /// Connections opened by OpenConnection, stored under the same key as their channel.
        /// GetActiveConnection reads from here, and EvalCodeSequence reuses an entry instead of
        /// opening a temporary connection. A shallow CloseConnection closes the connection but
        /// keeps it here, so ReOpenActiveConnection can open it again.
        /// </summary>
        private static readonly Dictionary<string, IConnection> connectionManagement = new Dictionary<string, IConnection>();

        #endregion

        /// <summary>
        /// gets the communication channel by name
        /// </summary>
        /// <param name="communicationAdapterPool">Communikation pool</param>
        /// <param name="channelName">Name of the channel</param>
        /// <returns></returns>
        public static IChannel GetChannel(
            ICommunicationAdapterPool communicationAdapterPool,
            string channelName)
        {
            // Returns the first channel from the adapter pool whose name matches channelName
            // without regard to case, or null when none matches. channelName must not be null,
            // because ToUpper is called on it for every candidate.
            IChannel channel = null;
            foreach (var availableChannel in communicationAdapterPool.GetAvailableChannels())
            {
                // Both names are upper-cased with the invariant culture and then compared
                // ordinally. So "easy usb" finds a channel named "EASY USB", whatever the current
                // UI culture is.
                if (String.CompareOrdinal(availableChannel.Name.ToUpper(CultureInfo.InvariantCulture), channelName.ToUpper(CultureInfo.InvariantCulture)) != 0) { continue; }
                channel = availableChannel;
                break;
            }
            return channel;
        }

        /// <summary>
        /// Reads a code using the communication service
        /// </summary>
        /// <param name="channel">diagnosis com adapter</param>
        /// <param name="connection">connection to com adapter</param>
        /// <param name="communication">com service</param>
        /// <param name="code">code number</param>
        /// <param name="subCode">subcode number</param>
        /// <param name="dt">datatype parameter</param>
        /// <returns>result object</returns>
        private static IResult<IItemDefinition, object> ReadCode(
            IChannel channel,
            IConnection connection,
            ICommunication communication,
            int code, int subCode,
            ItemDataType dt)
        {
            // Addresses the item by code and sub-code. An exception from creating the definition
            // or from the read reaches the caller, unlike in ReadIndex. The ResultObject of the
            // definition result goes to Read as it is.
            var cdr = communication.CreateItemDefinitionByCode(connection, code, subCode, dt);
            return communication.Read(channel, cdr.ResultObject);
        }

        /// <summary>
        /// Reads an index using the communication service
        /// </summary>
        /// <param name="channel">diagnosis com adapter</param>
        /// <param name="connection">connection to com adapter</param>
        /// <param name="communication">com service</param>
        /// <param name="index">code number</param>
        /// <param name="subIndex">subcode number</param>
        /// <param name="dt">datatype parameter</param>
        /// <returns>result object</returns>
        private static IResult<IItemDefinition, object> ReadIndex(
            IChannel channel, IConnection connection, ICommunication communication,
            int index, int subIndex, ItemDataType dt)
        {
            // Addresses the item by index and sub-index. Only the read is wrapped: an exception
            // there becomes an error result, while an exception from creating the definition still
            // propagates.
            var cdr = communication.CreateItemDefinitionByIndex(connection, index, subIndex, dt);
            try
            {
                return communication.Read(channel, cdr.ResultObject);
            }
            catch (Exception ex)
            {
                // The caller gets an error result that holds the item definition, a null value and
                // the caught exception, instead of a thrown exception.
                return new Result<IItemDefinition, object>(cdr.ResultObject, null, ex);
            }
        }

        /// <summary>
        /// Writes a code using the communication service
        /// </summary>
        /// <param name="channel">diagnosis com adapter</param>
        /// <param name="connection">connection to com adapter</param>
        /// <param name="communication">com service</param>
        /// <param name="code">code number</param>
        /// <param name="subCode">subcode number</param>
        /// <param name="dt">datatype parameter</param>
        /// <param name="data">data to write</param>
        /// <returns>result object</returns>
        private static IResult<IItemDefinition, bool> WriteCode(
            IChannel channel, IConnection connection, ICommunication communication,
            int code, int subCode, ItemDataType dt, object data)
        {
            // Addresses the item by code and sub-code and writes data. The bool result is the
            // service's own success answer, and errors or exceptions come back unchanged.
            var cdr = communication.CreateItemDefinitionByCode(connection, code, subCode, dt);
            return communication.Write(channel, cdr.ResultObject, data);
        }

        /// <summary>
        /// Writes a code using the communication service
        /// </summary>
        /// <param name="channel">diagnosis com adapter</param>
        /// <param name="connection">connection to com adapter</param>
        /// <param name="communication">com service</param>
        /// <param name="code">code number</param>
        /// <param name="subCode">subcode number</param>
        /// <param name="dt">datatype parameter</param>
        /// <param name="data">data to write</param>
        /// <returns>result object</returns>
        private static IResult<IItemDefinition, bool> WriteIndex(
            IChannel channel, IConnection connection, ICommunication communication,
            int code, int subCode, ItemDataType dt, object data)
        {
            // Works like WriteCode, except that the item is addressed by index: the parameters
            // named code and subCode serve as index and sub-index. Exceptions are not caught.
            var cdr = communication.CreateItemDefinitionByIndex(connection, code, subCode, dt);
            return communication.Write(channel, cdr.ResultObject, data);
        }

        /// <summary>
        /// get active connection
        /// </summary>
        /// <param name="channelName"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public static IConnection GetActiveConnection(string channelName, string connectionId)
        {
            // Uses the same "channelName_connectionId" key as OpenConnection. Returns null when no
            // connection was registered or a deep CloseConnection removed it. A returned
            // connection may be closed.
            IConnection connection = null;
            string connectionKey =
                string.Format(CultureInfo.InvariantCulture, "{0}_{1}", channelName, connectionId);
            IConnection activeConnection;
            if (CommunicationHelper.connectionManagement.TryGetValue(connectionKey, out activeConnection))
            {
                connection = activeConnection;
            }
            return connection;
        }

        /// <summary>
        /// reopens an active connection from activeConnections pool
        /// </summary>
        /// <param name="channelName">ChannelName</param>
        /// <param name="connectionId">ConnectionId</param>
        /// <returns>true on success else false</returns>
        public static bool ReOpenActiveConnection(string channelName, string connectionId)
        {
            // Reports false unless OpenConnection registered a connection for this channel and id.
            IConnection activeConnection = GetActiveConnection(channelName, connectionId);
            if (activeConnection != null)
            {
                ICommunication communication = SystemManager.GetService<ICommunication>();
                
                // An already open connection counts as success, and the device is not contacted
                // again.
                if (activeConnection.IsOpen)
                {
                    return true;
                }
                // Reopens with whatever Credentials the connection still holds from its first
                // open.
                IResult<IConnection, bool> connected = communication.Open(activeConnection);
                if (!connected.HasError && connected.ResultObject)
                {
                    return true;
                }
                // On failure the connection is closed but stays registered, so a later call can
                // try again. The channel is left open.
                communication.Close(activeConnection);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Opens the named channel, creates and opens a connection on it and registers both under
        /// "channelName_connectionId". It returns false, closing the channel where one was opened,
        /// when the channel is unknown or cannot be opened, when no connection is obtained, or when
        /// the connection cannot be opened. extendedError is set only when that last step fails
        /// with an OpcUaError. A connection that is already open is registered without a new open,
        /// and credentials are applied only when an open is needed.
        /// </summary>
        public static bool OpenConnection(string channelName, string connectionId, out OpcUaError extendedError, Credentials credentials=null)
        {
            extendedError = null;
            ICommunication communication = SystemManager.GetService<ICommunication>();
            IChannel channel = GetChannel(SystemManager.GetService<ICommunicationAdapterPool>(), channelName);
            if (channel == null)
            {
                return false;
            }

            // The channel must be open before CreateConnection. Nothing has been opened when this
            // step fails, so the method returns without closing anything.
            if (communication.Open(channel).HasError)
            {
                // No valid connection.
                return false;
            }

            // create connection to the Diagnosis adapter
            IResult<IChannel, IConnection> diagConnection = communication.CreateConnection(channel, connectionId);
            if (diagConnection.HasError)
            {
                // no diag connection
                communication.Close(channel);
                return false;
            }

            IConnection connection = diagConnection.ResultObject;

            // CreateConnection can report no error and still return no connection. That case is
            // handled like an error.
            if (connection == null)
            {
                // no diag connection
                communication.Close(channel);
                return false;
            }

            if (!connection.IsOpen)
            {
                try
                {
                    // Credentials are set before Open, which uses them. A null argument is stored
                    // as given.
                    connection.Credentials = credentials;
                    // The handler is attached only while Open runs, so a certificate prompt can
                    // appear only during this open. The finally block detaches it after success,
                    // failure or exception, so repeated calls never stack handlers.
                    connection.Channel.CertificateValidating += ChannelOnCertificateValidating;

                    IResult<IConnection, bool> connected = communication.Open(connection);
                    if (connected.HasError || !connected.ResultObject)
                    {
                        // Only an OpcUaError is handed back to the caller. Any other error object
                        // leaves extendedError null, and the false return is the only signal.
                        if (connected.ErrorObject is OpcUaError ex)
                        {
                            extendedError = ex;
                        }
                        // Only the channel is closed here, and nothing is registered on this path.
                        communication.Close(channel);
                        return false;
                    }
                }
                finally
                {
                    connection.Channel.CertificateValidating -= ChannelOnCertificateValidating;
                }
            }

            // Existing entries are kept. When the key is already present, the newly obtained
            // channel and connection are not stored, and the first registration stays in use for
            // later lookups.
            string connectionKey =
                string.Format(CultureInfo.InvariantCulture, "{0}_{1}", channelName, connectionId);
            if (!CommunicationHelper.channelManagement.ContainsKey(connectionKey))
            {
                CommunicationHelper.channelManagement.Add(connectionKey, channel);
            }
            if (!CommunicationHelper.connectionManagement.ContainsKey(connectionKey))
            {
                CommunicationHelper.connectionManagement.Add(connectionKey, connection);
            }

            return true;
        }

        /// <summary>
        /// Hosts the certificate trust dialogs and provides the UI thread for them. It must be set
        /// before opening any connection that may raise CertificateValidating, or the handler
        /// throws an ApplicationException.
        /// </summary>
        public static  UserControl ParentControl { get; set; }

        /// <summary>
        /// Runs when the channel asks whether a server certificate is trusted. It shows a modal
        /// trust dialog and sets e.IsTrusted from the user's choice.
        /// </summary>
        private static void ChannelOnCertificateValidating(object sender, CertificateArgs e)
        {
            if (ParentControl == null)
            {
                throw new ApplicationException("Parent control is not set for showing trust dialog");
            }

            // The event may arrive on a non-UI thread. Invoke re-runs this handler on the
            // control's thread and blocks the raising thread until the dialog is answered, so
            // e.IsTrusted is already set when the event returns.
            if (ParentControl.InvokeRequired)
            {
                ParentControl.Invoke(new MethodInvoker(() => ChannelOnCertificateValidating(sender, e)));
                return;
            }

            // The certificate is wrapped for display, and the view model collects the user's trust
            // selection.
            var certificate = new CertificateInfo(e.Certificate);
            var viewModel = new CertificateTrustWindowViewModel(certificate);
            var trustDialog = new CertificateTrustWindow {DataContext = viewModel};

            // The WinForms parent form owns the WPF dialog, so the dialog stays in front of the
            // application window while it is modal.
            WindowInteropProvider.SetOwner(trustDialog, ParentControl.ParentForm);
            // If the dialog is closed without confirmation, e.IsTrusted keeps the value it already
            // had.
            if (trustDialog.ShowDialog() != true)
            {
                return;
            }
            // Only a permanent trust selection sets IsTrusted to true. Every other confirmed
            // selection sets it to false.
            e.IsTrusted = viewModel.TrustSelection == TrustSelection.TrustPermanently;
        }

        /// <summary>
        /// close connection
        /// </summary>
        /// <param name="channelName"></param>
        /// <param name="connectionId"></param>
        /// <param name="deep"></param>
        public static void CloseConnection(string channelName, string connectionId, bool deep=true)
        {
            // With deep set, the connection and the channel are closed and both registry entries
            // are removed. With deep cleared, only the connection is closed and its entry stays,
            // so ReOpenActiveConnection can reopen it, and the channel is neither closed nor
            // removed. Unknown keys are ignored.
            ICommunication communication = SystemManager.GetService<ICommunication>();
            string connectionKey =
                string.Format(CultureInfo.InvariantCulture, "{0}_{1}", channelName, connectionId);

            if (CommunicationHelper.connectionManagement.ContainsKey(connectionKey))
            {
                communication.Close(CommunicationHelper.connectionManagement[connectionKey]);
                if (deep)
                {
                    CommunicationHelper.connectionManagement.Remove(connectionKey);
                }
            }
            if (CommunicationHelper.channelManagement.ContainsKey(connectionKey) && deep)
            {
                communication.Close(CommunicationHelper.channelManagement[connectionKey]);
                CommunicationHelper.channelManagement.Remove(connectionKey);
            }
        }

        /// <summary>
        /// Reads one item through the registered channel and connection. It returns null, not an
        /// error result, when either registry lacks the key, so OpenConnection must have succeeded
        /// for this channel and id first.
        /// </summary>
        public static IResult<IItemDefinition, object> ReadSingleParameter(string channelName, string connectionId, IRawCodeDescription code, OldStyleLogFile oldStyleLogFile)
        {
            ICommunication communication = SystemManager.GetService<ICommunication>();

            IChannel channel;
            IConnection connection;

            string connectionKey =
                string.Format(CultureInfo.InvariantCulture, "{0}_{1}", channelName, connectionId);

            // Both dictionaries must hold the key. A connection registered without its channel
            // counts as not open.
            if (connectionManagement.ContainsKey(connectionKey) && channelManagement.TryGetValue(connectionKey, out IChannel chan))
            {
                connection = connectionManagement[connectionKey];
                channel = chan;
            }

            else
            {
                return null;
            }

            IResult<IItemDefinition, object> value;

            // Only a channel named exactly "EASY OPC UA" (ordinal, case-sensitive) is read by
            // index, and every other channel is read by code. EvalCodeSequence treats more channel
            // names as index-addressed than this method does.
            if (String.CompareOrdinal(channel.Name, "EASY OPC UA") == 0)
            {
                value = ReadIndex(channel, connection, communication, code.Code, code.SubCode, code.DataType);
            }
            else
            {
                value = ReadCode(channel, connection, communication, code.Code, code.SubCode, code.DataType);
            }

            // Logging is optional: a null log file, or one without DebugMessages, skips it. The
            // line shows code/sub-code and then either the error or the value, for example "Read
            // result (11/0) = 42".
            if (oldStyleLogFile != null && oldStyleLogFile.DebugMessages)
            {
                var strDataText = value.HasError ? string.Format(CultureInfo.InvariantCulture, "Error - Read result ({0}/{1}) = {2}", code.Code, code.SubCode, value.ErrorObject) :
                                                   string.Format(CultureInfo.InvariantCulture, "Read result ({0}/{1}) = {2}", code.Code, code.SubCode, value.ResultObject);

                oldStyleLogFile.WriteLogLine(99, (int)StatusCode.InternalInfo, DateTime.Now, strDataText, 0);
            }

            // A code-addressed read can still throw here, because ReadCode does not catch
            // exceptions. Index-addressed reads come back as error results instead.
            return value;
        }

        /// <summary>
        /// writes a single parameter to the device
        /// </summary>
        /// <param name="channelName">name of communication channel</param>
        /// <param name="connectionId">connection id</param>
        /// <param name="code">code object describing the properties and the value to write</param>
        /// <returns>true if the write succeeded</returns>
        public static bool WriteSingleParameter(string channelName, string connectionId, IRawCodeDescription code)
        {
            ICommunication communication = SystemManager.GetService<ICommunication>();

            IChannel channel;
            IConnection connection;

            string connectionKey =
                string.Format(CultureInfo.InvariantCulture, "{0}_{1}", channelName, connectionId);

            // Same lookup rule as ReadSingleParameter: both registries must contain
            // "channelName_connectionId".
            if (connectionManagement.ContainsKey(connectionKey) && channelManagement.TryGetValue(connectionKey, out IChannel chan))
            {
                connection = connectionManagement[connectionKey];
                channel = chan;
            }

            else
            {
                // An unregistered channel and connection also give false.
                return false;
            }

            IResult<IItemDefinition, bool> resultValue;
            // Addressing follows the same rule as ReadSingleParameter: by index for "EASY OPC UA",
            // by code for all other channels.
            if (String.CompareOrdinal(channel.Name, "EASY OPC UA") == 0)
            {
                resultValue = WriteIndex(channel, connection, communication, code.Code, code.SubCode, code.DataType, code.Value);
            }
            else
            {
                resultValue = WriteCode(channel, connection, communication, code.Code, code.SubCode, code.DataType, code.Value);
            }

            if (resultValue.HasError)
            {
                return false;
            }
            // Without an error, the service's own bool answer is returned, so a write the service
            // reports as not done also yields false.
            return resultValue.ResultObject;
        }

        /// <summary>
        /// Runs a sequence of reads and writes on the first channel in channelNames and returns
        /// what happened. A registered connection for that channel and id is reused and left open.
        /// Otherwise a temporary channel and connection are opened and closed again at the end.
        /// MasterResult becomes true once connected and is cleared by any failed read, any read
        /// value that fails its check, and any failed write flagged WaitForResult. Early returns
        /// leave Connected and MasterResult false and ReadResults and WriteResults unassigned.
        /// </summary>
        public static EvalCodeSequencesResult EvalCodeSequence(ReadOnlyCollection<string> channelNames,
            string connectionId,
            ReadOnlyCollection<IRawCodeDescription> codeSelection,
            OldStyleLogFile oldStyleLogFile,
            Credentials credentials=null)
        {
            var result = new EvalCodeSequencesResult
                         {
                             Connected = false,
                             ExtendedConnectionError = null,
                             MasterResult = false,
                         };

            var rdList = new List<IResult<IItemDefinition, object>>();
            var wrList = new List<IResult<IItemDefinition, bool>>();
            // The tag map is created before the first return, so every result carries a non-null
            // map, which is empty when nothing was read.
            result.ItemCodeDescriptionManagement = new Dictionary<IItemDefinition, CodeDescriptionTag>();

            // Only channelNames[0] is used below; any further names are ignored.
            if (channelNames == null || channelNames.Count <= 0)
            {
                return result;
            }

            ICommunication communication = SystemManager.GetService<ICommunication>();

            IChannel communicationChannel;
            // A connection registered by OpenConnection is reused. connectionWasOpen records this,
            // and at the end it decides whether this method closes anything. The reused connection
            // may itself be closed, in which case it is opened again further down.
            IConnection connection = GetActiveConnection(channelNames[0], connectionId);

            bool connectionWasOpen = connection != null;
            if (! connectionWasOpen)
            {

                // No registered connection: the same channel-open and create-connection steps as
                // in OpenConnection follow, but nothing is added to the registries.
                communicationChannel = GetChannel(SystemManager.GetService<ICommunicationAdapterPool>(), channelNames[0]);
                if (communicationChannel == null)
                {
                    return result;
                }

                if (communication.Open(communicationChannel).HasError)
                {
                    // No valid connection.
                    return result;
                }

                // create connection to the Diagnosis adapter
                IResult<IChannel, IConnection> diagConnection = communication.CreateConnection(communicationChannel, connectionId);
                if (diagConnection.HasError)
                {
                    // no diag connection
                    communication.Close(communicationChannel);
                    return result;
                }

                connection = diagConnection.ResultObject;

                if (connection == null)
                {
                    // no diag connection
                    communication.Close(communicationChannel);
                    return result;
                }
            }
            else
            {
                // The channel comes from the reused connection, not from the adapter pool.
                communicationChannel = connection.Channel;
            }


            // Three channel names switch every read and write in the loop to index addressing,
            // compared ordinally and case-sensitively. The flag is also returned in IndexAsId.
            bool indexAsId = String.CompareOrdinal(communicationChannel.Name, "EASY OPC UA") == 0||
                             String.CompareOrdinal(communicationChannel.Name, "EASY TCP/IP") == 0 ||
                             String.CompareOrdinal(communicationChannel.Name, "EASY USB") == 0;

            result.IndexAsId = indexAsId;


            // open connection (if not already opened)
            if (! connection.IsOpen)
            {

                try
                {
                    // Same pattern as OpenConnection: credentials are set before Open, and the
                    // certificate handler exists only during Open and is always detached in
                    // finally.
                    connection.Credentials = credentials;
                    connection.Channel.CertificateValidating += ChannelOnCertificateValidating;

                    IResult<IConnection, bool> connected = communication.Open(connection);
                    if (connected.HasError || !connected.ResultObject)
                    {
                        // The extended error is kept only for an "EASY OPC UA" channel, and only
                        // when the error object is an OpcUaError.
                        if (String.CompareOrdinal(connection.Channel.Name, "EASY OPC UA") == 0)
                        {
                            if (connected.ErrorObject is OpcUaError ex)
                            {
                                result.ExtendedConnectionError = ex;
                            }
                        }
                        // Only the channel is closed on this path. For a reused connection, this
                        // is the channel the connection belongs to.
                        communication.Close(communicationChannel);
                        return result;
                    }
                }
                finally
                {
                    connection.Channel.CertificateValidating -= ChannelOnCertificateValidating;
                }
            }

            // now connection is opened
            result.MasterResult = true;
            // From here on the result reports a connection even if every item fails later; only
            // MasterResult tells whether the items succeeded.
            result.Connected = true;
            // read Product code or product type
            foreach (IRawCodeDescription code in codeSelection)
            {
                // Direction true means read and false means write. Items run one at a time in
                // codeSelection order, and codeSelection must not be null.
                if (code.Direction)
                {
                    int loopCount = 0;
                    IResult<IItemDefinition, object> readValue;
                    // Without WaitForResult, one read is done. With WaitForResult, the read
                    // repeats until its value passes CheckReadResult, up to 30 reads, with a 500
                    // ms pause before each repeat; 29 pauses add 14.5 seconds to the read time.
                    // The loop condition looks only at the value, so an error result is also
                    // repeated while its value fails the check.
                    do
                    {
                        if (loopCount > 0)
                        {
                            //wait additional 500ms if an error occurs (after first loop)
                            System.Threading.Thread.Sleep(500);
                        }
                        if (indexAsId)
                        {
                            readValue = ReadIndex(communicationChannel, connection, communication, code.Code, code.SubCode, code.DataType);
                        }
                        else
                        {
                            readValue = ReadCode(communicationChannel, connection, communication, code.Code, code.SubCode, code.DataType);
                        }

                        loopCount++;
                    } while (code.WaitForResult && !CheckReadResult(code.CheckTypeReadResult, code.Value, readValue.ResultObject) && loopCount < 30);

                    // Only the last read of the retry loop decides the outcome; earlier attempts
                    // are neither logged nor kept. oldStyleLogFile is written here without a null
                    // check, so it must be supplied whenever codeSelection has items.
                    if (!readValue.HasError)
                    {
                        // The check runs again on the last value. A value that never passed within
                        // 30 reads, or a failing value without WaitForResult, clears MasterResult
                        // and is logged as failed.
                        if (!CheckReadResult(code.CheckTypeReadResult, code.Value, readValue.ResultObject))
                        {
                            oldStyleLogFile.WriteLogLineInternalInfo(0,
                                GetLogString(true, code.ProductFamily, code.Code, code.SubCode, code.Hide, false,
                                    readValue.ResultObject, code.IsIndex, code.DataType),
                                0);

                            result.MasterResult = false;
                        }
                        else
                        {
                            oldStyleLogFile.WriteLogLineInternalInfo(0,
                                GetLogString(true, code.ProductFamily, code.Code, code.SubCode, code.Hide, true,
                                    readValue.ResultObject, code.IsIndex, code.DataType),
                                0);
                        }
                    }
                    else
                    {
                        // For a failed read, the error object is logged in place of a value.
                        oldStyleLogFile.WriteLogLineInternalInfo(0,
                            GetLogString(true, code.ProductFamily, code.Code, code.SubCode, code.Hide, false,
                                readValue.ErrorObject, code.IsIndex, code.DataType),
                            0);

                        result.MasterResult = false;
                    }


                    // ContextObject is the item definition of the read (none when it could not be
                    // made); only the first tag for a given definition is kept, and later duplicates
                    // are ignored.
                    if (readValue.ContextObject != null && ! result.ItemCodeDescriptionManagement.ContainsKey((IItemDefinition)readValue.ContextObject))
                    {
                        result.ItemCodeDescriptionManagement.Add((IItemDefinition)readValue.ContextObject, code.CodeDescriptionTag);
                    }

                    // Every read result is kept, failed ones included, in the order the reads ran.
                    rdList.Add(readValue);
                }
                else
                {
                    // write
                    IResult<IItemDefinition, bool> writeValue;
                    // Writes use the same choice between index and code addressing as the reads.
                    if (indexAsId)
                    {
                        writeValue = WriteIndex(communicationChannel, connection, communication, code.Code, code.SubCode, code.DataType, code.Value);
                    }
                    else
                    {
                        writeValue = WriteCode(communicationChannel, connection, communication, code.Code, code.SubCode, code.DataType, code.Value);
                    }

                    // A failed write clears MasterResult only when the item has WaitForResult.
                    // Otherwise it is logged as failed and the sequence goes on.
                    if (writeValue.HasError)
                    {
                        if (code.WaitForResult)
                        {
                            result.MasterResult = false;
                        }
                        oldStyleLogFile.WriteLogLineInternalInfo(0,
                                      GetLogString(false, code.ProductFamily, code.Code, code.SubCode, code.Hide, false,
                                                   writeValue.ErrorObject, code.IsIndex, code.DataType), 0);
                    }
                    else
                    {
                        // Success is logged whenever no error is reported, together with the value
                        // that was sent. The bool the service returns is not checked here, but it
                        // stays available in WriteResults.
                        oldStyleLogFile.WriteLogLineInternalInfo(0,
                                      GetLogString(false, code.ProductFamily, code.Code, code.SubCode, code.Hide, true,
                                                   code.Value, code.IsIndex, code.DataType), 0);
                    }

                    wrList.Add(writeValue);
                }
            }

            // close connection with cc only if connectionWasOpen == false i.e. in this method the connection has been opened
            if (!connectionWasOpen)
            {
                // Only a connection opened by this call is closed, the connection first and then
                // its channel. A reused registered connection stays open.
                communication.Close(connection);
                communication.Close(communicationChannel);
            }

            // The lists filled above are returned as read-only wrappers.
            result.ReadResults = new ReadOnlyCollection<IResult<IItemDefinition, object>>(rdList);
            result.WriteResults = new ReadOnlyCollection<IResult<IItemDefinition, bool>>(wrList);

            return result ;
        }

        #region Help mesthods

        /// <summary>
        /// Converts an identifier to a code
        /// </summary>
        /// <param name="id">identifier</param>
        /// <param name="indexAsId">flag indicating a NRT connection where the index is encoded in the IDs</param>
        /// <returns>converted code</returns>
        public static int Id2Code(string id, bool indexAsId)
        {
            // Extracts the code number from a parameter identifier in one of two forms, and
            // returns 0 when neither form is found or the number cannot be parsed. With indexAsId
            // the number is returned as it is; otherwise it is subtracted from 0x5FFF. id must not
            // be null.
            int retval = 0;

            int index = id.IndexOf("par_", StringComparison.OrdinalIgnoreCase);
            // The test 0 < index rejects a match at the very start of id, so the marker needs at
            // least one character before it.
            if (0 < index)
            {
                try
                {
                    // From the marker on, the text must split on '_' into exactly four parts, and
                    // the number is the second part. Example: "x.par_123_4_y" splits into "par",
                    // "123", "4", "y", so the result is 123 with indexAsId, else 0x5FFF - 123 =
                    // 24575 - 123 = 24452.
                    string[] idPart = id.Substring(index).Split('_');
                    if (idPart.Length == 4)
                    {
                        if (indexAsId)
                        {
                            retval = Convert.ToInt32(idPart[1], CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            retval = 0x5FFF - Convert.ToInt32(idPart[1], CultureInfo.InvariantCulture);
                        }
                    }
                }
                catch (Exception)
                {
                    // A parse failure returns the value held so far, still 0 here, and skips the
                    // "pari" form.
                    return retval;
                }
            }

            // Second form: the number directly follows "pari". This search runs even after a
            // "par_" match, so an id that holds both forms takes its code from the "pari" part
            // when that part parses.
            index = id.IndexOf("pari", StringComparison.OrdinalIgnoreCase);
            if (0 < index)
            {
                try
                {
                    // Example: "x.pari120s3d0" leaves "120s3d0". Because it contains 's', the part
                    // before the first 's' is taken, 120. Without 's', as in "x.pari120d5", the
                    // part before the first 'd' is taken, again 120. The 's' test is
                    // case-sensitive, although the marker search is not.
                    string subId = id.Substring(index + 4);
                    if (subId.Contains("s"))
                    {
                        // is a coupler parameter
                        string[] idPart = subId.Split('s');
                        if (indexAsId)
                        {
                            retval = Convert.ToInt32(idPart[0], CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            retval = 0x5FFF - Convert.ToInt32(idPart[0], CultureInfo.InvariantCulture);
                        }
                    }
                    else
                    {
                        // is a drive parameter
                        string[] idPart = subId.Split('d');
                        if (indexAsId)
                        {
                            retval = Convert.ToInt32(idPart[0], CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            retval = 0x5FFF - Convert.ToInt32(idPart[0], CultureInfo.InvariantCulture);
                        }
                    }
                }
                catch (Exception)
                {
                    // A parse failure here returns the value from the "par_" form if that one
                    // succeeded, else 0.
                    return retval;
                }
            }
            return retval;
        }

        /// <summary>
        /// Converts an identifier to a subcode
        /// </summary>
        /// <param name="id">identifier</param>
        /// <returns>converted sub code</returns>
        public static int Id2SubCode(string id)
        {
            // Counterpart of Id2Code for the sub-code. It uses the same two forms and the same
            // rule that the marker may not start the string, and returns 0 when nothing matches or
            // parsing fails.
            int retval = 0;

            int index = id.IndexOf("par_", StringComparison.OrdinalIgnoreCase);
            if (0 < index)
            {
                try
                {
                    string[] idPart = id.Substring(index).Split('_');
                    // In the "par_" form, the sub-code is the third of exactly four '_' parts, so
                    // "x.par_123_4_y" gives 4.
                    if (idPart.Length == 4)
                    {
                        retval = Convert.ToInt32(idPart[2], CultureInfo.InvariantCulture);
                    }
                }
                catch (Exception)
                {
                    return retval;
                }
            }

            index = id.IndexOf("pari", StringComparison.OrdinalIgnoreCase);
            if (0 < index)
            {
                try
                {
                    // In the "pari" form, only the variant with 's' carries a sub-code, taken
                    // between the first 's' and the next 'd': "x.pari120s3d0" gives 3. The variant
                    // without 's' leaves the result at 0 or at the "par_" value.
                    string subId = id.Substring(index + 4);
                    if (subId.Contains("s"))
                    {
                        // is a coupler parameter
                        string[] secondary = subId.Split('s');
                        // The length test is on subId. secondary always has a second element here,
                        // because subId contains 's'.
                        if (subId.Length > 1 && secondary[1].Contains("d"))
                        {
                            string[] idPart = secondary[1].Split('d');
                            retval = Convert.ToInt32(idPart[0], CultureInfo.InvariantCulture);
                        }
                    }
                }
                catch (Exception)
                {
                    return retval;
                }
            }
            return retval;
        }

        /// <summary>
        /// check the read result if it is useful
        /// </summary>
        /// <param name="checkType">type of check</param>
        /// <param name="value">expected value</param>
        /// <param name="result">read result object</param>
        /// <returns>bool true if expected check has passed</returns>
        private static bool CheckReadResult(CheckType checkType, object value, object result)
        {
            // Decides whether a read value meets the expectation in value, with checkType choosing
            // the rule. Any check type not handled below, NoCheck included, passes.
            switch (checkType)
            {
                case CheckType.NoCheck:
                    break;

                // The values are compared as integers, so "5" and 5 are equal. A string that
                // cannot be converted fails the check.
                case CheckType.Version:
                    try
                    {
                        // A null expected value converts to 0. A null read value fails before any
                        // conversion.
                        int expectedVersion = Convert.ToInt32(value, CultureInfo.InvariantCulture);

                        if (result == null)
                        {
                            return false;
                        }
                        int foundVersion = Convert.ToInt32(result, CultureInfo.InvariantCulture);
                        // must be the same
                        if (foundVersion != expectedVersion)
                        {
                            return false;
                        }
                    }
                    catch (InvalidCastException)
                    {
                        // conversion failed
                        return false;
                    }
                    catch (FormatException)
                    {
                        return false;
                    }
                    break;


                case CheckType.StringCompareEqual:
                    try
                    {
                        String expectedVersion = Convert.ToString(value, CultureInfo.InvariantCulture);
                        // Both sides become invariant-culture strings and are compared exactly and
                        // case-sensitively, so 5 and "5" match but "abc" and "ABC" do not. A null
                        // read value becomes an empty string.
                        String foundVersion = Convert.ToString(result, CultureInfo.InvariantCulture);

                        // must be the same
                        if (expectedVersion != foundVersion)
                        {
                            return false;
                        }
                    }
                    catch (InvalidCastException)
                    {
                        // conversion failed
                        return false;
                    }
                    break;

                case CheckType.Mask:
                    try
                    {
                        // Passes when the expected and read values share at least one bit.
                        // Expected 0x06 with read 0x04 gives 0x04 and passes; read 0x01 gives 0
                        // and fails. A null read value converts to 0 and fails.
                        UInt32 expectedVersion = Convert.ToUInt32(value, CultureInfo.InvariantCulture);

                        // at least one bit must be set
                        if ((expectedVersion & Convert.ToUInt32(result, CultureInfo.InvariantCulture)) ==
                            0)
                        {
                            return false;
                        }
                    }
                    catch (InvalidCastException)
                    {
                        // conversion failed
                        return false;
                    }
                    catch (FormatException)
                    {
                        return false;
                    }
                    break;


                case CheckType.InverseMask:
                    try
                    {
                        // The reverse of Mask: it passes only when no bit is shared. Expected 0x06
                        // with read 0x01 passes and read 0x04 fails. A null read value converts to
                        // 0 and passes.
                        UInt32 expectedVersion = Convert.ToUInt32(value, CultureInfo.InvariantCulture);

                        // no bit may be set
                        if ((expectedVersion & Convert.ToUInt32(result, CultureInfo.InvariantCulture)) !=
                            0)
                        {
                            return false;
                        }
                    }
                    catch (InvalidCastException)
                    {
                        // conversion failed
                        return false;
                    }
                    catch (FormatException)
                    {
                        return false;
                    }
                    break;


                case CheckType.Include:
                    try
                    {
                        // Passes when the read value, as text, occurs inside the expected text:
                        // expected "A1,B2,C3" with read "B2" passes, while read "D4" fails. A null
                        // expected value passes without comparison, and a null read value becomes
                        // an empty string, which every string contains.
                        String expectedVersion = Convert.ToString(value, CultureInfo.InvariantCulture);

                        // must be included
                        if (expectedVersion != null && !expectedVersion.Contains(Convert.ToString(result, CultureInfo.InvariantCulture)))
                          {
                            return false;
                          }
                    }
                    catch (InvalidCastException)
                    {
                        // conversion failed
                        return false;
                    }
                    catch (FormatException)
                    {
                        return false;
                    }
                    break;
            }

            // Leaving the switch without returning means the check passed.
            return true;
        }

        /// <summary>
        /// Looks up a description text in the resources in three steps, from most to least
        /// specific, and returns the first non-empty hit, or null or empty when none exists. Spaces
        /// are removed from productFamily, which must not be null. Index keys use four hex digits,
        /// code keys five decimal digits, and the sub-code always three decimal digits.
        /// </summary>
        public static string GetTextForCode(string productFamily, int code, int subCode, bool isIndex)
        {
            // get the message from Resource
            var strCodenumberResources = isIndex ? string.Format(CultureInfo.InvariantCulture, "TextFor_{0}_I{1:X4}_{2:D3}", ProductFamilySimplify(productFamily.Replace(" ", "")), code, subCode)
                                                 : string.Format(CultureInfo.InvariantCulture, "TextFor_{0}_C{1:D5}_{2:D3}"  , productFamily.Replace(" ", ""), code, subCode);

            // Index example: family "i5 50", index 0x1000 and sub-index 1 give
            // "TextFor_i500_I1000_001", because the family is stripped to "i550" and then
            // simplified to "i500". Code example: family "84 00", code 11 and sub-code 0 give
            // "TextFor_8400_C00011_000". Only index keys are simplified.
            var codeDescriptionText = Resources.ResourceManager.GetString(strCodenumberResources);

            // The second try drops the family, giving "TextFor_I1000_001" or "TextFor_C00011_000"
            // for the examples above.
            if (string.IsNullOrEmpty(codeDescriptionText))
            {
                strCodenumberResources   = string.Format(CultureInfo.InvariantCulture, isIndex ? "TextFor_I{0:X4}_{1:D3}" : "TextFor_C{0:D5}_{1:D3}", code, subCode);
                codeDescriptionText      = Resources.ResourceManager.GetString(strCodenumberResources);
            }

            // The last try also drops the sub-code, giving "TextFor_I1000" or "TextFor_C00011".
            if (string.IsNullOrEmpty(codeDescriptionText))
            {
                strCodenumberResources  = string.Format(CultureInfo.InvariantCulture, isIndex ? "TextFor_I{0:X4}" : "TextFor_C{0:D5}", code);
                codeDescriptionText     = Resources.ResourceManager.GetString(strCodenumberResources);
            }

            return codeDescriptionText;
        }

        /// <summary>
        /// Maps a four-character family that starts with "I5" (any case) to "i500" when its last
        /// two characters are a non-zero number or "xx". Every other family is returned unchanged.
        /// Examples: "i550" and "I5xx" give "i500", "i5ab" stays "i5ab", and "i500" stays as it is,
        /// because 00 parses to 0.
        /// </summary>
        private static string ProductFamilySimplify(string productFamily)
        {
            if (productFamily.Length == 4 && productFamily.ToUpper().StartsWith("I5", StringComparison.OrdinalIgnoreCase))
            {
                if (uint.TryParse(productFamily.Substring(2, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint devType) && devType != 0)
                {
                    return "i500";
                }

                // All 0 = xx
                if (string.Compare(productFamily.Substring(2, 2), "xx", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return "i500";
                }
            }
            return productFamily;
        }

        /// <summary>
        /// Builds one log line from these parts: the read or write label; the description in
        /// quotes, if one exists; then, unless hide is set, the code number in parentheses, such as
        /// " (C00011/000)", and the value after " :"; and last " - " with the success or failure
        /// text. The code number uses CultureSettings.RegionalSettings, while the value uses the
        /// invariant culture.
        /// </summary>
        private static string GetLogString(bool read, string productFamily, int code, int subcode, bool hide, bool success, Object objectData, bool isIndex, ItemDataType dt)
        {
            string codeDescriptionText = read ? Resources.Log_Read : Resources.Log_Write;

            // get message for code described in resourceFile
            string codeName = GetTextForCode(productFamily, code, subcode, isIndex);

            // is there a text for this code?
            if (!string.IsNullOrEmpty(codeName))
            {
                codeDescriptionText += " '";
                codeDescriptionText += codeName;
                codeDescriptionText += "'";
            }

            // hide suppresses both the code number and the value, so hidden items show only their
            // description and outcome.
            if (!hide)
            {
                // create text with codenumber if resourcetext is empty
                var strResourceCodenumberResources = string.Format(CultureSettings.RegionalSettings, isIndex ? "I{0:X4}/{1:D3}" : "C{0:D5}/{1:D3}", code, subcode);

                // is there a text for this code?
                if (!string.IsNullOrEmpty(strResourceCodenumberResources))
                {
                    codeDescriptionText += " (";
                    codeDescriptionText += strResourceCodenumberResources;
                    codeDescriptionText += ")";
                }

                // The value text defaults to the invariant string form. A null objectData gives an
                // empty string, and then no value part is appended.
                var data = Convert.ToString(objectData, CultureInfo.InvariantCulture);
                // special case - string arrays
                if (dt == ItemDataType.STRINGARRAY)
                {
                    // For STRINGARRAY, a byte array is listed byte by byte, each byte quoted and
                    // followed by a space, so bytes 65 and 66 give "'65' '66' ". Any other object
                    // keeps the default text.
                    byte[] array = objectData as byte[];
                    if (array != null)
                    {
                        data = string.Empty;
                        foreach (byte b in array)
                        {
                            data += "'" + Convert.ToString(b) + "' ";
                        }
                    }
                }

                // is the result to show?
                if (!string.IsNullOrEmpty(data))
                {
                    codeDescriptionText += " :";
                    codeDescriptionText += data;
                }
            }

            // show was success?
            string successDescriptionText = Resources.Log_Success;

            if (!success)
            {
                successDescriptionText = Resources.Log_Failed;
            }

            // The success or failure text is appended only when its resource is not empty.
            if (!string.IsNullOrEmpty(successDescriptionText))
            {
                codeDescriptionText += " - ";
                codeDescriptionText += successDescriptionText;
            }

            return codeDescriptionText;
        }

        #endregion

        /// <summary>
        /// reads a binary file from an FTP Server via real HTTP or FTP request
        /// </summary>
        /// <param name="serverUri">HTTP or FTP URI like" "http://server/payload.bin" or "ftp://host/PropertyList"</param>
        /// <param name="user">user name it the server need authorization</param>
        /// <param name="password">password for user name</param>
        /// <returns>FtpResult with the content of the file or the error, null in case of a stream error</returns>
        public static FtpResult ReadBinaryFileOnFtpServer(Uri serverUri, string user, string password)
        {
            // Downloads a whole file over FTP into memory. Only the ftp scheme is handled; any
            // other scheme returns null before a request is made. A failed request gives an
            // FtpResult with Success false, an ErrorNumber and the exception message, while a
            // missing or failing response stream gives null.
            var result = new FtpResult();
            if (serverUri.Scheme != Uri.UriSchemeFtp)
            {
                return null;
            }

            // Each request gets a new proxy object that uses default credentials.
            WebProxy proxyObject = new WebProxy {UseDefaultCredentials = true};

            // get FTP connection
            FtpWebRequest targetFtpWebRequest = (FtpWebRequest) WebRequest.Create(serverUri);
            // Every FTP request in this class uses passive mode without keep-alive, so the control
            // connection is dropped after each request.
            targetFtpWebRequest.UsePassive = true;
            targetFtpWebRequest.KeepAlive = false;

            targetFtpWebRequest.Method = WebRequestMethods.Ftp.DownloadFile;
            targetFtpWebRequest.Proxy = proxyObject;

            targetFtpWebRequest.Credentials = new NetworkCredential(user, password);

            // get the Response object using the WebRequest
            FtpWebResponse responseObject;
            try
            {
                // GetResponse sends the download command. Its failures arrive as WebExceptions and
                // are sorted into error numbers below.
                responseObject = (FtpWebResponse) targetFtpWebRequest.GetResponse();
            }
            catch (WebException ex)
            {
                result.DataBuffer = null;
                result.Success = false;
                targetFtpWebRequest.Abort();

                // Error numbers by WebException status: ConnectFailure gives 41 and ReceiveFailure
                // 42. A protocol error gives 45 for an unavailable file, 43 for a failed login and
                // 44 for anything else, and any other status also gives 44. The exception message
                // goes into EthernetExceptionText in every case.
                if (ex.Status == WebExceptionStatus.ConnectFailure)
                {
                    result.EthernetExceptionText = ex.Message;
                    result.ErrorNumber = 41;
                    return result;
                }
                if (ex.Status == WebExceptionStatus.ReceiveFailure)
                {
                    result.EthernetExceptionText = ex.Message;
                    result.ErrorNumber = 42;
                    return result;
                }
                
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    // For a protocol error, the response is read as an FtpWebResponse to get the
                    // FTP status code.
                    if (((FtpWebResponse)ex.Response).StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
                    {
                        result.EthernetExceptionText = ex.Message;
                        result.ErrorNumber = 45;
                        return result;
                    }

                    if  (((FtpWebResponse)ex.Response).StatusCode == FtpStatusCode.NotLoggedIn)
                    {
                        result.EthernetExceptionText = ex.Message;
                        result.ErrorNumber = 43;
                        return result;
                    }
                    result.EthernetExceptionText = ex.Message;
                    result.ErrorNumber = 44;
                    return result;
                }
                
                // other errors
                result.EthernetExceptionText = ex.Message;
                result.ErrorNumber = 44;
                return result;
            }
      

            // Request the data to be sent
            Stream requestStream = responseObject.GetResponseStream();
            // A missing stream gives null, after the response is closed and the request aborted.
            if (requestStream == null)
            {
                responseObject.Close();
                targetFtpWebRequest.Abort();
                return null;
            }

            // The file is collected into an array that starts empty, so an empty remote file
            // yields a zero-length buffer with Success true.
            byte[] fileBuffer = new byte[0];
            try
            {
                // Create a Buffer to hold the response
                BinaryReader readBufferStream = new BinaryReader(requestStream);

                byte[] byteBuffer;
                // Reads 256 bytes at a time and stops at the first shorter chunk. A 600-byte file
                // is read as 256, 256 and 88 bytes; a 512-byte file needs a third read, which
                // returns 0 bytes and ends the loop.
                do
                {
                    // Read 256 Bytes
                    byteBuffer = readBufferStream.ReadBytes(256);
                    if (byteBuffer.Length != 0)
                    {
                        // Transfer to buffer
                        int oldLength = fileBuffer.Length;
                        // Each chunk grows the array by its own length and is copied behind the
                        // bytes already held, so the file order is kept.
                        Array.Resize(ref fileBuffer, fileBuffer.Length + byteBuffer.Length);
                        Buffer.BlockCopy(byteBuffer, 0, fileBuffer, oldLength, byteBuffer.Length);
                    }
                } while (byteBuffer.Length == 256);
                readBufferStream.Close();
            }
            catch (Exception)
            {
                // Any read failure discards the partial data and returns null, not an FtpResult.
                requestStream.Close();
                responseObject.Close();
                targetFtpWebRequest.Abort();
                return null;
            }

            // The success path releases the stream, the response and the request in the same
            // order.
            requestStream.Close();
            responseObject.Close();
            targetFtpWebRequest.Abort();

            result.DataBuffer = fileBuffer;
            result.Success = true;
            // success
            return result;
        }

        /// <summary>
        /// writes a binary file to an FTP Server via real HTTP or FTP request
        /// </summary>
        /// <param name="serverUri">HTTP or FTP URI like" "http://server/payload.bin" or "ftp://host/PropertyList"</param>
        /// <param name="filePath">path of the file to write</param>
        /// <param name="user">user name it the server need authorization</param>
        /// <param name="password">password for user name</param>
        /// <param name="timeout">timeout to use for http/ftp operation</param>
        /// <param name="oldStyleLogFile">logfile for messages</param>
        /// <returns>true on success or false in case of error</returns>
        public static bool WriteFiletoFtpServer(Uri serverUri, string filePath, string user, string password, int timeout, OldStyleLogFile oldStyleLogFile)
        {
            // Loads the local file completely and hands it to WriteDatatoFtpServer. It returns
            // false without network traffic when the file is missing, or when its size on disk
            // differs from the number of bytes read, for example because it changed between the
            // two steps.
            FileInfo fileInfoObject = new FileInfo(filePath);
            if (!fileInfoObject.Exists)
            {
                return false;
            }

            byte[] buffer = File.ReadAllBytes(filePath);
            if (fileInfoObject.Length != buffer.Length)
            {
                return false;
            }

            return WriteDatatoFtpServer(serverUri, buffer, user, password, timeout, oldStyleLogFile);
        }

        /// <summary>
        /// writes a binary file to an FTP Server via real HTTP or FTP request
        /// </summary>
        /// <param name="serverUri">HTTP or FTP URI like" "http://server/payload.bin" or "ftp://host/PropertyList"</param>
        /// <param name="content">content of the file to write</param>
        /// <param name="user">user name it the server need authorization</param>
        /// <param name="password">password for user name</param>
        /// <param name="timeout">timeout to use for http/ftp operation</param>
        /// <param name="oldStyleLogFile">logfile for messages</param>
        /// <returns>true on success or false in case of error</returns>
        public static bool WriteDatatoFtpServer(Uri serverUri, byte[] content, string user, string password, int timeout, OldStyleLogFile oldStyleLogFile)
        {
            // Uploads content as one FTP file. Returns false for a non-ftp scheme, when the upload
            // stream cannot be obtained, when the final response fails, or on any other
            // WebException. Exception types other than WebException are not caught here.
            if (serverUri.Scheme != Uri.UriSchemeFtp)
            {
                return false;
            }

            try
            {
                WebProxy proxyObject = new WebProxy {UseDefaultCredentials = true};

                // get FTP connection
                FtpWebRequest targetFtpWebRequest = (FtpWebRequest) WebRequest.Create(serverUri);

                targetFtpWebRequest.UsePassive = true;
                targetFtpWebRequest.KeepAlive = false;

                // A positive timeout replaces the request's default; zero or less keeps the
                // default.
                if (timeout > 0)
                {
                    targetFtpWebRequest.Timeout = timeout;
                }

                targetFtpWebRequest.Method = WebRequestMethods.Ftp.UploadFile;

                targetFtpWebRequest.Proxy = proxyObject;

                targetFtpWebRequest.Credentials = new NetworkCredential(user, password);

                // ContentLength announces the full upload size before the stream is requested.
                targetFtpWebRequest.ContentLength = content.Length;

                // Given the WebRequest a stream object
                Stream requestStreamObject;
                try
                {
                    // GetRequestStream opens the data connection. When a log file is given, a
                    // failure is logged with its message and status.
                    requestStreamObject = targetFtpWebRequest.GetRequestStream();
                }
                catch (WebException exGetRequestStream)
                {
                    if (oldStyleLogFile != null)
                    {
                        string line = string.Format("Transfer data with FTP: 'GetRequestStream' {0} - {1}", exGetRequestStream.Message, exGetRequestStream.Status);
                        oldStyleLogFile.WriteLogLineInternalError(0, line, 0);
                    }
                    targetFtpWebRequest.Abort();
                    return false;
                }
    

                // Write the content from the buffer to FTP upload
                int blocksize = content.Length;
                // The payload is written in about 100 blocks so that FtpProgress can be raised per
                // block. Example: 1005 bytes give a block size of 10, and 100 full blocks move the
                // position to 1000 while reporting progress 1 to 100. The remaining 5 bytes then
                // follow in one write, and 100 is reported again. Payloads of 100 bytes or less
                // use one block of their full length.
                if (content.Length > 100)
                {
                    blocksize = content.Length / 100;
                }

                int ftpWritePos = 0;

                // Call the progress event - if available
                // transfer the Ftp content
                do
                {
                    // write next block
                    if (ftpWritePos + blocksize <= content.Length)
                    {
                        // A full block is written as long as it still fits, and the progress is
                        // the number of blocks written so far.
                        requestStreamObject.Write(content, ftpWritePos, blocksize);
                        ftpWritePos += blocksize;
                        if (FtpProgress != null)
                        {
                            int progress = ftpWritePos / blocksize;
                            FtpProgress((uint) progress);
                        }
                    }
                    else // write rest
                    {
                        // The remainder, shorter than a block, goes out in one write and is always
                        // reported as 100.
                        requestStreamObject.Write(content, ftpWritePos, content.Length - ftpWritePos);
                        ftpWritePos = content.Length;
                        if (FtpProgress != null)
                        {
                            FtpProgress(100);
                        }
                    }
                } while (ftpWritePos < content.Length);

                // The request stream must be closed before GetResponse, which waits for the
                // server's answer to the finished upload.
                requestStreamObject.Close();

                FtpWebResponse responseObject;
                try
                {
                    responseObject = (FtpWebResponse) targetFtpWebRequest.GetResponse();
                }
                catch (WebException exGetResponse)
                {
                    oldStyleLogFile?.WriteLogLineInternalError(0,
                        "Transfer data with FTP: 'GetResponse' " + exGetResponse.Message, 0);

                    targetFtpWebRequest.Abort();
                    return false;
                }

                // The response is only closed and its status code is not examined, so any response
                // that arrives without an exception counts as success.
                responseObject.Close();
                targetFtpWebRequest.Abort(); // avoids "Accessing a disposed object"

            }
            catch (WebException exgeneral)
            {
                oldStyleLogFile?.WriteLogLineInternalError(0,
                    "Transfer data with FTP: 'WriteDataToFtpServer' " + exgeneral.Message, 0);

                return false;
            }

            // success
            return true;
        }

        /// <summary>
        /// Dumps the filelist of an FTP server
        /// </summary>
        /// <param name="serverUri">serveruri ness.g. "ftp://192.168.1.50"</param>
        /// <param name="user">username for ftp/http</param>
        /// <param name="password">password for ftp/http</param>
        /// <returns>filelist dumped from device or null in case of an error</returns>
        public static ReadOnlyCollection<string> DumpFileList(Uri serverUri, string user, string password)
        {
            // Returns the names the server lists for the directory, one entry per line of the
            // listing, in the server's order. It returns null for a non-ftp scheme or on any
            // WebException.
            if (serverUri.Scheme != Uri.UriSchemeFtp)
            {
                return null;
            }

            // list of files in ftp server
            List<string> ftpFileList = new List<String>();

            try
            {
                WebProxy proxyObject = new WebProxy {UseDefaultCredentials = true};

                // get FTP connection
                FtpWebRequest targetFtpWebRequest = (FtpWebRequest) WebRequest.Create(serverUri);

                targetFtpWebRequest.UsePassive = true;
                targetFtpWebRequest.KeepAlive = false;

                targetFtpWebRequest.Method = WebRequestMethods.Ftp.ListDirectory;

                targetFtpWebRequest.Proxy = proxyObject;
                targetFtpWebRequest.Credentials = new NetworkCredential(user, password);

                FtpWebResponse responseObject;
                try
                {
                    responseObject = (FtpWebResponse) targetFtpWebRequest.GetResponse();
                }
                catch (WebException)
                {
                    return null;
                }
                // Request the data to be sent
                Stream requestStreamObject = responseObject.GetResponseStream();
                if (requestStreamObject == null)
                {
                    return null;
                }

                // Lines are read until the stream ends, so an empty listing gives an empty
                // collection rather than null.
                StreamReader readStream = new StreamReader(requestStreamObject);

                string fileNameLine = readStream.ReadLine();
                while (fileNameLine != null)
                {
                    ftpFileList.Add(fileNameLine);
                    fileNameLine = readStream.ReadLine();
                }
                readStream.Close();
                responseObject.Close();
                targetFtpWebRequest.Abort();
            }
            catch (WebException)
            {
                return null;
            }

            return new ReadOnlyCollection<string>(ftpFileList);
        }

        /// <summary>
        /// Check if a FTP connection could be established
        /// </summary>
        /// <param name="serverUri">serveruri ness.g. "ftp://192.168.1.50"</param>
        /// <param name="user">username for ftp/http</param>
        /// <param name="password">password for ftp/http</param>
        /// <param name="timeout">timeout of ftp connection</param>
        /// <param name="oldStyleLogFile">logfile to store errors and messages</param>
        /// <returns>bool true if connection was to established</returns>
        public static bool CheckFtpConnection(Uri serverUri, string user, string password, int timeout, OldStyleLogFile oldStyleLogFile)
        {
            // Probes the server by requesting a directory listing, checking only that a response
            // arrives; the listing itself is not read. Every exception is caught and false is
            // returned. A failed response is logged as 'GetResponse'. Anything else, such as a
            // non-ftp URI whose request cannot be cast to FtpWebRequest, is logged as
            // 'WebRequest.Create'.
            try
            {
                WebProxy proxyObject = new WebProxy {UseDefaultCredentials = true};

                // get FTP connection
                FtpWebRequest targetFtpWebRequest = (FtpWebRequest) WebRequest.Create(serverUri);

                // Set the timeout
                if (timeout > 0)
                {
                    // Zero or a negative timeout keeps the request's default.
                    targetFtpWebRequest.Timeout = timeout;
                }

                targetFtpWebRequest.UsePassive = true;
                targetFtpWebRequest.KeepAlive = false;
                targetFtpWebRequest.Method = WebRequestMethods.Ftp.ListDirectory;

                targetFtpWebRequest.Proxy = proxyObject;
                targetFtpWebRequest.Credentials = new NetworkCredential(user, password);

                FtpWebResponse responseObject;
                try
                {
                    responseObject = (FtpWebResponse) targetFtpWebRequest.GetResponse();
                }
                catch (WebException exGetRespone)
                {
                    oldStyleLogFile?.WriteLogLineInternalError(0, "Check FTP 'GetResponse': " + exGetRespone.Message, 0);

                    targetFtpWebRequest.Abort();
                    return false;
                }

                responseObject.Close();
                targetFtpWebRequest.Abort();
            }
            catch (Exception exCreate)
            {
                oldStyleLogFile?.WriteLogLineInternalError(0, "Check FTP 'WebRequest.Create': " + exCreate.Message, 0);

                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns timeout settings from the configuration for two firmware families, using
        /// defaults where a key is missing, and null for any other firmware. When a firmware
        /// matches both interface checks, the second dictionary replaces the first.
        /// </summary>
        public static Dictionary<string, int> GetTimeouts(IFirmware firmware, IConfiguration prgConfig)
        {
            Dictionary<string, int> timeouts = null;
            // The IFirmware8400 set has four entries, including ResetFpgaTimeout, with defaults
            // 3000, 2500, 2500 and 1500.
            if (firmware is IFirmware8400)
            {
                timeouts = new Dictionary<string, int>
                           {
                               {
                                   "SafetyTimeout", prgConfig.GetValue("OSLoader.DiagnosticCom.SafetyTimeout", 3000)
                               },
                               {"ReadTimeout", prgConfig.GetValue("OSLoader.DiagnosticCom.ReadTimeout", 2500)},
                               {"WriteTimeout", prgConfig.GetValue("OSLoader.DiagnosticCom.WriteTimeout", 2500)},
                               {
                                   "ResetFpgaTimeout",
                                   prgConfig.GetValue("OSLoader.DiagnosticCom.ResetFpgaTimeout", 1500)
                               }
                           };
            }
            // The IFirmwarei300 set reads differently named configuration keys and has no
            // ResetFpgaTimeout entry; its defaults are 3000, 2500 and 2500.
            if (firmware is IFirmwarei300)
            {
                timeouts = new Dictionary<string, int>
                           {
                               {
                                   "SafetyTimeout",
                                   prgConfig.GetValue("OSLoader.DiagnosticCom.SafetyTimeouti5xx", 3000)
                               },
                               {
                                   "ReadTimeout",
                                   prgConfig.GetValue("OSLoader.DiagnosticCom.ReadTimeout5xx", 2500)
                               },
                               {
                                   "WriteTimeout",
                                   prgConfig.GetValue("OSLoader.DiagnosticCom.WriteTimeout5xx", 2500)
                               }
                           };
            }
            return timeouts;
        }

        /// <summary>
        /// Adds or replaces one timeout. A null dictionary yields a new one holding just this
        /// entry. Otherwise the given dictionary is changed in place and returned, so every holder
        /// of it sees the change.
        /// </summary>
        public static Dictionary<string, int> AddTimeout(Dictionary<string, int> timeouts, string name, int value)
        {
            if (timeouts == null)
            {
                return new Dictionary<string, int>
                       {
                           {name, value}
                       };
            }
            if (!timeouts.ContainsKey(name))
            {
                timeouts.Add(name, value);
                return timeouts;
            }
            timeouts[name] = value;
            return timeouts;
        }

        /// <summary>
        /// Builds the connection text shown to the user for a download connection define, using
        /// only the part before the first '_'. Custom texts from the customization service come
        /// first, and resource texts fill in where a visible connection has no custom text. An
        /// unknown or null define gives an empty string.
        /// </summary>
        public static string ConnectionText(string downloadConnection, IFirmware fw)
        {
            // get access to the translation service
            ICustomization customization = SystemManager.GetService<ICustomization>();

            string connectionText;
            // Ethernet
            switch (ElementalCommunicationDefine(downloadConnection))
            {
                case "DiagnosisAdapter":
                    connectionText = string.Empty;
                    // Both USB connection types are checked. When both are visible their texts are
                    // joined as "first / second"; when only one is visible its text is used alone;
                    // when neither is, the result stays empty.
                    var communicationUsb = customization.EasyStarter.Communication;
                    if (communicationUsb.IsConnectionVisible("CT_Usb_Diag"))
                    {
                        string connText = communicationUsb.GetConnectionText("CT_Usb_Diag",
                                                                               CultureSettings.Language);
                        if (string.IsNullOrEmpty(connText))
                        {
                            connText = Resources.PreparationControl_USB_Steps_Default;
                        }
                        connectionText = connText;
                    }
                    if (communicationUsb.IsConnectionVisible("CT_Usb_Usb"))
                    {
                        string connText = communicationUsb.GetConnectionText("CT_Usb_Usb",
                                                                               CultureSettings.Language);
                        if (string.IsNullOrEmpty(connText))
                        {
                            connText = Resources.PreparationControl_USB_Steps_Module;
                        }

                        if (string.IsNullOrEmpty(connectionText))
                        {
                            connectionText = connText;
                        }
                        else
                        {
                            connectionText += " / ";
                            connectionText += connText;
                        }
                    }
                    break;

                // classic controller
                case "Controller":
                    connectionText = Resources.PreparationControl_Ethernet_To_LanrovelController_c3xx_c32xx;
                    break;

                // controller C5xx and C7xx
                case "ControllerNew":
                    connectionText = Resources.PreparationControl_Ethernet_To_LanrovelController_c5xx_c7xx;
                    break;

                case "FTP":
                    // change text according to configuration
                    if (customization.EasyStarter.Communication.IsConnectionVisible("CT_Ethernet"))
                    {
                        // A visible CT_Ethernet connection decides the text alone, and the
                        // protocol list below is not consulted.
                        string connText = customization.EasyStarter.Communication.GetConnectionText("CT_Ethernet",
                                                                                                    CultureSettings
                                                                                                        .Language);
                        if (string.IsNullOrEmpty(connText))
                        {
                            connText = Resources.PreparationControl_Ethernet_Connection;
                        }
                        connectionText = connText;
                    }
                    else // extract protocol stacks - which are probably enabled
                    {
                        // Otherwise each visible protocol connection adds its custom text or its
                        // resource default, joined with " / " in the fixed order PROFINET,
                        // EthernetIP, ModbusTCP. With none visible, the text stays empty.
                        var list = new List<string>();
                        connectionText = string.Empty;
                        // PROFINET
                        if (customization.EasyStarter.Communication.IsConnectionVisible("CT_Profinet"))
                        {
                            var connText =
                                customization.EasyStarter.Communication.GetConnectionText("CT_Profinet",
                                                                                          CultureSettings.Language);
                            list.Add(String.IsNullOrEmpty(connText) ? Resources.CommunicationHelper_ConnectionText_PROFINET : connText);
                        }

                        // EthernetIP
                        if (customization.EasyStarter.Communication.IsConnectionVisible("CT_EthernetIp"))
                        {
                            var connText =
                                customization.EasyStarter.Communication.GetConnectionText("CT_EthernetIp",
                                                                                          CultureSettings.Language);
                            list.Add(String.IsNullOrEmpty(connText) ? Resources.CommunicationHelper_ConnectionText_Ethernet_IP : connText);
                        }

                        // ModbusTCP
                        if (customization.EasyStarter.Communication.IsConnectionVisible("CT_ModbusTcp"))
                        {
                            var connText =
                                customization.EasyStarter.Communication.GetConnectionText("CT_ModbusTcp",
                                                                                          CultureSettings.Language);
                            list.Add(String.IsNullOrEmpty(connText) ? Resources.CommunicationHelper_ConnectionText_Modbus_TCP : connText);
                        }

                        if (list.Any())
                        {
                            for(int i = 0; i < list.Count; i++)
                            {
                                connectionText += list[i];
                                if (i < list.Count - 1)
                                {
                                    connectionText += " / ";
                                }
                            }
                        }
                    }
                    break;

                case "SFTP":
                    // The resource is a format string into which the Ethernet connection text is
                    // inserted.
                    connectionText = string.Format(Resources.Ethernet_or_to_device, Resources.PreparationControl_Ethernet_Connection);
                    break;

                case "OPCUA":
                    // Only an IFirmwareiX00 of sub-type Inverter gets the inverter text. Any other
                    // firmware, null included, gets the controller text.
                    if (fw is IFirmwareiX00 firmwareIx00 && firmwareIx00.SubType == IxSubType.Inverter)
                    {
                        connectionText = Resources.Communication_OPCUA_Inverter;
                    }
                    else
                    {
                        connectionText = Resources.PreparationControl_Ethernet_To_LanrovelController_c5xx_c7xx;
                    }
                    break;

                case "RemovableDataMedia":
                    connectionText = Resources.PreparationControl_DownloadRemovableDataMedia;
                    break;
                case "OnboardUsb":
                    return Resources.CommunicationHelper_ConnectionText_Onboard_USB;
                case "SoltanoEthernet":
                    return Resources.PreparationControl_Ethernet_Connection;
                default:
                    connectionText = string.Empty;
                    break;
            }

            return connectionText;
        }

        /// <summary>
        /// Determines which download strategy belongs to the firmware/communication combination
        /// </summary>
        /// <param name="firmware">firmware</param>
        /// <param name="downloadCommunication">communication define</param>
        /// <param name="fwProvider">firmware provider to access communication</param>
        /// <returns>download strategy</returns>
        public static IFirmwareDownload GetFirmwareDownloadStrategy(IFirmware firmware,
                                                                    string downloadCommunication,
                                                                    IFirmwareProvider fwProvider)
        {
            // Chooses the download implementation and creates a new strategy object on each call.
            // The connection define, cut at the first '_', is checked first. If no case returns a
            // strategy, the firmware type decides in the fixed order global drive, 9400, 8400,
            // i300, iX00, and null is returned when nothing fits.
            switch (ElementalCommunicationDefine(downloadCommunication))
            {
                case "FTP":
                {
                    ReadOnlyCollection<string> channelName = fwProvider.GetCommunicationChannelName(firmware, downloadCommunication);
                    // FTP gets the FTP/TCP strategy only when the provider's channel list contains
                    // the exact name "Ethernet NRT". Otherwise the choice falls through to the
                    // firmware type.
                    if (channelName != null && channelName.Contains("Ethernet NRT"))
                    {
                        return new FirmwareDownloadFtpTcp();
                    }

                    break;
                }

                case "SFTP":
                    return new FirmwareDownloadDeviceServer("Ethernet NRT", "SFTP");

                case "OPCUA":
                    return new FirmwareDownloadDeviceServer("EASY OPC UA", "OPCUA");

                // Both controller defines share one strategy.
                case "Controller":
                case "ControllerNew":
                    return new FirmwareDownloadToController();

                case "RemovableDataMedia":
                    return new FirmwareDownloadRemovableDataMedia();

                case "OnboardUsb":
                {
                    // Onboard USB is handled here only for IFirmwareIsM. Other firmware falls
                    // through, and an IFirmwarei300 with define "OnboardUsb" then gets the i300
                    // strategy.
                    if (firmware is IFirmwareIsM)
                    {
                        return new FirmwareDownloadFileTransferSoltano();
                    }

                    break;
                }

                case "SoltanoEthernet":
                    return new FirmwareDownloadFileTransferSoltano();
            }

            // Defines not listed above, such as "DiagnosisAdapter", also reach these firmware type
            // checks.
            if (firmware is IFirmwareGlobalDrive)
            {
                return new FirmwareDownloadGlobalDrive();
            }

            if (firmware is IFirmware9400)
            {
                return new FirmwareDownload9400();
            }
            if (firmware is IFirmware8400)
            {
                return new FirmwareDownload8400();
            }

            if (firmware is IFirmwarei300)
            {
                // Here the full define is compared, not its part before '_', so "DiagnosisAdapter"
                // matches but "DiagnosisAdapter_2" does not.
                if (downloadCommunication == "DiagnosisAdapter" || downloadCommunication == "OnboardUsb")
                {
                    return new FirmwareDownloadi300();
                }

                if (downloadCommunication == "Controller")
                {
                    return new FirmwareDownloadFtpTcp();
                }
            }

            if (firmware is IFirmwareiX00)
            {
                return new FirmwareDownloadFtpTcp();
            }

            return null;
        }

        /// <summary>
        /// Eliminates communication phrases after _ in order to find the simple communication type
        /// </summary>
        /// <param name="communicationDefine">definition of the communication</param>
        /// <returns>directs first part of whole communication define</returns>
        public static string ElementalCommunicationDefine(string communicationDefine)
        {
            // Null or empty input is returned unchanged. Otherwise the text before the first '_'
            // is returned, so "FTP_2" gives "FTP" and "FTP" stays "FTP".
            if (string.IsNullOrEmpty(communicationDefine))
            {
                return communicationDefine;
            }
            return communicationDefine.Split('_')[0];
        }

        /// <summary>
        /// check if the input ip address is valid
        /// </summary>
        /// <param name="ipAddressToCheck">IP address</param>
        /// <returns>true if ip address is valid</returns>
        public static bool IsValidIp(string ipAddressToCheck)
        {
            Regex ipRegex = new Regex(@"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$");

            // Null or empty input is rejected before the pattern is applied.
            return !string.IsNullOrEmpty(ipAddressToCheck) && ipRegex.IsMatch(ipAddressToCheck);
        }

        public static bool CheckFwVersionVsOnlineVersion(string fwFileVersion, string onlineVersion)
        {
            // Hands both strings to CheckFwVersionVsVersionAfterDownload unchanged.
            return CheckFwVersionVsVersionAfterDownload(fwFileVersion, onlineVersion);
        }

        /// <summary>
        /// Test if versions are equal
        /// </summary>
        /// <param name="fwFileVersion">fw version to test</param>
        /// <param name="afterDownloadVersion">read-back version after download</param>
        /// <returns>true if versions are so similar as needed</returns>
        public static bool CheckFwVersionVsVersionAfterDownload(string fwFileVersion, string afterDownloadVersion)
        {
            // Both strings are reduced to their first run of digits and dots and parsed as
            // System.Version. Any failure gives false, including null input or a single number
            // such as "7". Example: "V01.02.03 build 7" becomes "01.02.03", which equals "1.2.3"
            // because parsing drops leading zeros.
            Version fwVer;
            try
            {
                fwVer = Version.Parse(CleanedVersion(fwFileVersion));
            }
            catch (Exception)
            {
                return false;
            }

            Version onlineVer;
            try
            {
                onlineVer = Version.Parse(CleanedVersion(afterDownloadVersion));
            }
            catch (Exception)
            {
                return false;
            }
            // Version equality also counts components, so "1.2" and "1.2.0" differ: the first has
            // no build part.
            return fwVer == onlineVer;
        }

        /// <summary>
        /// Every character other than a digit or dot becomes a space. The text is then split on
        /// spaces, and if more than one piece remains, only the first is kept. With one piece or
        /// none, the trimmed whole string is returned, which is that piece or an empty string.
        /// </summary>
        private static string CleanedVersion(string versionString)
        {
            // spec asks for version to clean from non digits
            string currentVerCleaned = Regex.Replace(versionString, "[^0-9.]", " ");

            // If 'cleanedVerString' has more than one substring, use the first subString only
            string[] versionSubstrings = currentVerCleaned.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
            if (versionSubstrings.Length > 1)
            {
                currentVerCleaned = versionSubstrings[0];
            }

            return currentVerCleaned.Trim();
        }

        public static int GetDictionaryKey(int code, int subCode)
        {
            // Packs code and sub-code into one integer: code 5 with sub-code 3 gives 5 * 256 + 3 =
            // 1283. Keys stay unique only while subCode is within 0..255.
            return code * 256 + subCode; ;
        }

        /// <summary>
        /// performs a minimal consistent check on the devicecode values
        /// firmware type, hardware revision and firmware version will be tested
        /// </summary>
        /// <param name="fw">firmware to test</param>
        /// <param name="readResults">results from read taken from device</param>
        /// <param name="downloadConnection"></param>
        /// <param name="commSettings"></param>
        /// <returns>consistency check result</returns>
        public static ConsistentCheckResult MinimalConsistentCheck(IFirmware fw,
            Dictionary<CodeDescriptionTag, IResult<IItemDefinition, object>> readResults,
            string downloadConnection,
            ReadOnlyCollection<object> commSettings)
        {
            // check valid fw
            if (fw == null)
            {
                // A null firmware is rejected before any other check.
                return new ConsistentCheckResult(CodeCheckErrors.InvalidFirmware);
            }

            // fwType is the firmware type key used in all comparisons below. It starts as
            // VariantName and is replaced by the encoded type for IFirmwareIsM or
            // IFirmwareI500Module, and by FirmwareType for IFirmwarei300; when several interfaces
            // apply, the last assignment wins. Only the IFirmwarei300 branch can mark a boot
            // loader, which later skips the type-string comparison.
            string fwType = fw.VariantName;

            // check io firmware
            if (fw is IFirmwareIsM firmwareIsM)
            {
                fwType = firmwareIsM.EncodedType;
            }

            if (fw is IFirmwareI500Module firmwareI500Module)
            {
                fwType = firmwareI500Module.EncodedType;
            }

            bool bootloader = false;
            // check 8400-type
            if (fw is IFirmwarei300 firmware8400)
            {
                fwType = firmware8400.FirmwareType;
                bootloader = firmware8400.IsBootLoader;
            }

            // is this a i950 application?
            IResult<IItemDefinition, object> value;
            // Type keys containing "I9" (upper-cased with the invariant culture) are judged only
            // by the numeric device type. This test runs before the "I75" one, so a key containing
            // both is handled here. A missing or failed DeviceType read gives TypeKeyMissing, and
            // a value that does not convert gives TypeKeyCheck.
            if (fwType.ToUpper(CultureInfo.InvariantCulture).Contains("I9"))
            {
                // With code-based checks disabled, such firmware passes without looking at
                // readResults.
                if (FirmwareLoaderStartUp.DisableCodeBasedChecks)
                {
                    // suppress tests - return no error
                    return new ConsistentCheckResult(true);
                }

                if (readResults.TryGetValue(CodeDescriptionTag.DeviceType, out value) &&
                    value != null &&
                    !value.HasError &&
                    value.ResultObject != null)
                {
                    try
                    {
                        var typKey = Convert.ToUInt32(value.ResultObject);
                        const uint mask = 0x19000000 /*NA01*/;

                        // The device type must contain every bit of the mask; extra bits do not
                        // matter.
                        if (mask != (typKey & mask))
                        {
                            return new ConsistentCheckResult(CodeCheckErrors.TypeKeyCheck, typKey.ToString(), "0x19");
                        }
                        return new ConsistentCheckResult(true);
                    }
                    catch (Exception)
                    {
                        return new ConsistentCheckResult(CodeCheckErrors.TypeKeyCheck);
                    }
                }
                return new ConsistentCheckResult(CodeCheckErrors.TypeKeyMissing);
            }

            // is thlc application?
            if (fwType.ToUpper(CultureInfo.InvariantCulture).Contains("I75"))
            {
                if (FirmwareLoaderStartUp.DisableCodeBasedChecks)
                {
                    // suppress tests - return no error
                    return new ConsistentCheckResult(true);
                }

                if (readResults.TryGetValue(CodeDescriptionTag.DeviceType, out value) &&
                    value != null &&
                    !value.HasError &&
                    value.ResultObject != null)
                {
                    try
                    {
                        var typKey = Convert.ToUInt32(value.ResultObject);
                        // Same rule as the "I9" branch, with a combined mask: every bit of both
                        // parts must be set in the device type.
                        const uint mask = 0x69000000 /*NA01*/ | 0x00075000 /*NA02*/;

                        if (mask != (typKey & mask))
                        {
                            return new ConsistentCheckResult(CodeCheckErrors.TypeKeyCheck, typKey.ToString(), "0x69075");
                        }
                        return new ConsistentCheckResult(true);
                    }
                    catch (Exception)
                    {
                        return new ConsistentCheckResult(CodeCheckErrors.TypeKeyCheck);
                    }
                }
                return new ConsistentCheckResult(CodeCheckErrors.TypeKeyMissing);
            }       

            // For all other firmware, the device type string comes from DeviceType, or from
            // DevName when DeviceType is absent or failed. noFtpPath only records that one of them
            // was read without error.
            bool noFtpPath = false;
            string firmwareTypeString = string.Empty;

            // try to get 9400 or I7g or HC
            if (readResults.TryGetValue(CodeDescriptionTag.DeviceType, out value) &&
                value != null &&
                !value.HasError)
            {
                noFtpPath = true;
            }
            // try to get 8400
            else if (readResults.TryGetValue(CodeDescriptionTag.DevName, out value) &&
                     value != null &&
                     !value.HasError)
            {
                noFtpPath = true;
            }

            // The string comparison is skipped for boot-loader firmware and for a null or empty
            // value. Such firmware goes straight to the fallback type-name test at the end.
            if (noFtpPath &&
                !bootloader &&
                value.ResultObject != null &&
                !string.IsNullOrEmpty(value.ResultObject.ToString()))
            {
                firmwareTypeString = value.ResultObject.ToString();
                try
                {
                    // Compares prefixes of the device string and fwType: three characters by
                    // default, six for IFirmwarei300 or IFirmwareIsM, and five for
                    // IFirmwareI500Module, which is applied last and so wins. A string too short
                    // for six or five characters gives ArgumentException with both strings. One
                    // too short for three reaches the outer catch, which reports ArgumentException
                    // without them.
                    string dev =
                        firmwareTypeString.Substring(0, 3);
                    string fwTyp = fwType.Substring(0, 3);
                    // For i55 and i75: Check the first six characters
                    if (fw is IFirmwarei300 || fw is IFirmwareIsM)
                    {
                        try
                        {
                            dev = firmwareTypeString.Substring(0, 6);
                            fwTyp = fwType.Substring(0, 6);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            return new ConsistentCheckResult(CodeCheckErrors.ArgumentException, firmwareTypeString, fwType);
                        }
                    }

                    // For i50 and i51: Check the first five characters
                    if (fw is IFirmwareI500Module)
                    {
                        try
                        {
                            dev = firmwareTypeString.Substring(0, 5);
                            fwTyp = fwType.Substring(0, 5);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            return new ConsistentCheckResult(CodeCheckErrors.ArgumentException, firmwareTypeString, fwType);
                        }
                    }

                    // Matching prefixes lead to the detail checks. With code-based checks disabled
                    // those checks are skipped, and the result is a pass.
                    if (string.Compare(dev, fwTyp, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // check code value
                        if (!FirmwareLoaderStartUp.DisableCodeBasedChecks) // suppress tests - return no error
                        {
                            // check for i500
                            if (fw is IFirmwareI500Module)
                            {
                                // For IFirmwareI500Module only the module function software
                                // version counts: major 2 or higher passes, and a lower one gives
                                // HardwareModuleOutdated. A missing, empty or unparsable value
                                // passes.
                                if (readResults.TryGetValue(CodeDescriptionTag.ModuleFunctionSoftware, out value) &&
                                    value != null &&
                                    !value.HasError &&
                                    value.ResultObject != null &&
                                    !string.IsNullOrEmpty(value.ResultObject.ToString()))
                                {
                                    try
                                    {
                                        // Characters other than digits and dots are removed before
                                        // parsing, so "V2.1" becomes "2.1", major 2, which passes.
                                        Version onlineVersion = Version.Parse(Regex.Replace(value.ResultObject.ToString(), @"[^0-9.]", ""));

                                        // only the first digit is used
                                        if (onlineVersion.Major >= 2)
                                        {
                                            return new ConsistentCheckResult(true);
                                        }
                                        return new ConsistentCheckResult(CodeCheckErrors.HardwareModuleOutdated, onlineVersion.ToString(), "");
                                    }
                                    catch (Exception)
                                    {
                                        return new ConsistentCheckResult(true);
                                    }
                                }
                                return new ConsistentCheckResult(true);
                            }

                            // is this a i700 or i950 with separate hardware version field?
                            // e94FSSxx
                            // NA-04 - E94 - There is no I/O type key in the code 38 any more
                            // E84FASxx - 6th digit is I/O related hardware version (generation)
                            switch (dev)
                            {
                                // dev is as long as the compared prefix, so these six-character
                                // cases can only match in six-character mode, and the "E94" and
                                // "E84" cases only in three-character mode.
                                case "IOFW51": // i700 with bodem 2MB flash - firmware version check
                                case "IOFW55": // i950 with bodem 2MB flash - firmware version check
                                    if (readResults.TryGetValue(CodeDescriptionTag.ModuleSwVersion, out value) &&
                                        value != null &&
                                        !value.HasError &&
                                        value.ResultObject != null &&
                                        !string.IsNullOrEmpty(value.ResultObject.ToString()))
                                    {
                                        try
                                        {
                                            Version onlineVersion = Version.Parse(Regex.Replace(value.ResultObject.ToString(), @"[^0-9.]", ""));

                                            Version fileVersion = Version.Parse(Regex.Replace(fw.FullVersion, @"[^0-9.]", ""));
                                            // Device and file must lie on the same side of major
                                            // version 7. 7.1 with 8.0 passes and so does 6.2 with
                                            // 6.9, but 7.1 with 6.9 gives FirmwareVersionCheck. A
                                            // parse failure passes, and a missing version value
                                            // leaves the result to the pass after the switch.
                                            if ((fileVersion.Major >= 7 && onlineVersion.Major >= 7) ||
                                                (fileVersion.Major < 7 && onlineVersion.Major < 7))
                                            {
                                                return new ConsistentCheckResult(true);
                                            }
                                            return new ConsistentCheckResult(CodeCheckErrors.FirmwareVersionCheck, onlineVersion.ToString(), fileVersion.ToString());
                                        }
                                        catch (Exception)
                                        {
                                            return new ConsistentCheckResult(true);
                                        }
                                    }
                                    break;

                                case "IOFW67": // i700 with 8MB flash
                                case "IOFW68": // i950 with 8MB flash
                                    try
                                    {
                                        // The ninth character (index 8) of the device string and
                                        // of fwType must match case-insensitively, else
                                        // HardwareIoCheck results. A string shorter than nine
                                        // characters gives ArgumentException.
                                        string onlineHwMajor = firmwareTypeString.Substring(8, 1);
                                        string fileHwMajor = fwType.Substring(8, 1);

                                        if (string.Compare(onlineHwMajor, fileHwMajor, StringComparison.OrdinalIgnoreCase) != 0)
                                        {
                                            return new ConsistentCheckResult(CodeCheckErrors.HardwareIoCheck, onlineHwMajor, fileHwMajor);
                                        }
                                    }
                                    catch (ArgumentOutOfRangeException)
                                    {
                                        return new ConsistentCheckResult(CodeCheckErrors.ArgumentException, firmwareTypeString, fwType);
                                    }
                                    break;

                                case "E94":
                                    {
                                        // fileSafety holds the sixth character of the device
                                        // string and onlineSafety that of fwType. When either is
                                        // "S" they must be equal; otherwise this character is not
                                        // compared.
                                        string fileSafety = firmwareTypeString.Substring(5, 1);
                                        string onlineSafety = fwType.Substring(5, 1);
                                        if (string.Compare(fileSafety, "S", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(onlineSafety, "S", StringComparison.OrdinalIgnoreCase) == 0)
                                        {
                                            if (string.Compare(fileSafety, onlineSafety, StringComparison.OrdinalIgnoreCase) != 0)
                                            {
                                                return new ConsistentCheckResult(CodeCheckErrors.TypeKeyCheck, fileSafety, onlineSafety);
                                            }
                                        }
                                        // software version does not work as expected - because of hw restrictions and main-sub-firmware
                                        // so just a simple check
                                        if (readResults.TryGetValue(CodeDescriptionTag.HwRevision, out value))
                                        {
                                            // The hardware revision check runs only when the
                                            // HwRevision tag is present. A present but failed or
                                            // empty value gives HwRevisionMissing, and an absent
                                            // tag skips the check.
                                            if (value != null &&
                                                !value.HasError &&
                                                value.ResultObject != null &&
                                                !string.IsNullOrEmpty(value.ResultObject.ToString()))
                                            {
                                                var fw9400 = fw as IFirmware9400;
                                                if (fw9400 == null)
                                                {
                                                    return new ConsistentCheckResult(CodeCheckErrors.InvalidFirmware);
                                                }

                                                // PreSelectedHwType is first reset to the firmware's
                                                // own revision and may be changed below to a
                                                // matching alternative.
                                                fw9400.PreSelectedHwType = fw9400.HwVersion;
                                                var fw94HwVersion = fw9400.HwVersionFromDeviceValue(value.ResultObject.ToString());
                                                // Only one revision mismatch is accepted without a
                                                // search: firmware B0004 on a B0003 device. Any
                                                // other mismatch needs an alternative firmware in
                                                // commSettings[0].
                                                if (fw9400.HwVersion != fw94HwVersion && (fw9400.HwVersion != HwVersion9400.B0004 || fw94HwVersion != HwVersion9400.B0003))
                                                {
                                                    var fwVersion = GetRevisionString(fw9400.HwVersion);
                                                    var onlineVersion = GetRevisionString(fw94HwVersion);
                                                    // multi firmware - try all firmwares with the given hardware revision
                                                    if (commSettings != null && commSettings.Any() && commSettings[0] != null)
                                                    {
                                                        // commSettings[0] must be a dictionary of
                                                        // alternative 9400 firmwares. The first entry whose
                                                        // HwVersion equals the device revision becomes
                                                        // PreSelectedHwType, and the check passes. No match,
                                                        // another type or missing settings give
                                                        // HwRevisionCheck with the device and file revision
                                                        // texts.
                                                        if (commSettings[0] is IDictionary<uint, IFirmware9400> fw9400List)
                                                        {
                                                            var found = false;
                                                            foreach (var fwKeyValue in fw9400List)
                                                            {
                                                                var checkedFw = fwKeyValue.Value;
                                                                if (checkedFw != null && checkedFw.HwVersion == fw94HwVersion)
                                                                {
                                                                    // ok for the moment
                                                                    fw9400.PreSelectedHwType = checkedFw.HwVersion;
                                                                    found = true;
                                                                    break;
                                                                }
                                                            }

                                                            if (!found)
                                                            {
                                                                return new ConsistentCheckResult(CodeCheckErrors.HwRevisionCheck, onlineVersion, fwVersion);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            return new ConsistentCheckResult(CodeCheckErrors.HwRevisionCheck, onlineVersion, fwVersion);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        return new ConsistentCheckResult(CodeCheckErrors.HwRevisionCheck, onlineVersion, fwVersion);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                return new ConsistentCheckResult(CodeCheckErrors.HwRevisionMissing);
                                            }
                                        }
                                    }
                                    break;

                                case "E84":
                                    // For E84, the fourth character (index 3) of both strings must
                                    // match.
                                    string hwIo = firmwareTypeString.Substring(3, 1);
                                    string fileHwIo = fwType.Substring(3, 1);
                                    if (string.Compare(hwIo, fileHwIo, StringComparison.OrdinalIgnoreCase) != 0)
                                    {
                                        return new ConsistentCheckResult(CodeCheckErrors.TypeKeyCheck, hwIo, fileHwIo);
                                    }

                                    // When an Option1 value is present, the remaining E84 checks
                                    // are skipped and the result is a pass. The exception is the
                                    // exact define "FTP" with an IFirmware8400 that is both
                                    // IsMotec and IsMci: it also needs a ModuleFunctionSoftware
                                    // value that CheckMotecEthernetModuleVersion accepts.
                                    if (readResults.TryGetValue(CodeDescriptionTag.Option1, out value))
                                    {
                                        if (downloadConnection == "FTP")
                                        {
                                            // Option1 - IW1 get is only available on ftp path
                                            // no checks with this path
                                            var fw8400 = fw as IFirmware8400;
                                            if (fw8400 == null)
                                            {
                                                return new ConsistentCheckResult(true);
                                            }
                                            // check if moteccontrol and exceptionally try, but check version
                                            if (fw8400.IsMotec && fw8400.IsMci)
                                            {
                                                if (readResults.TryGetValue(CodeDescriptionTag.ModuleFunctionSoftware, out value))
                                                {
                                                    if (CheckMotecEthernetModuleVersion(value))
                                                    {
                                                        return new ConsistentCheckResult(true);
                                                    }
                                                    return new ConsistentCheckResult(CodeCheckErrors.EthernetModuleVersionCheck);
                                                }
                                                return new ConsistentCheckResult(CodeCheckErrors.EthernetModuleVersionMissing);
                                            }
                                        }
                                        return new ConsistentCheckResult(true);
                                    }

                                    // special check for V1 controller
                                    string motecCtrlTypeFile = firmwareTypeString.Substring(6, 1);
                                    // Without Option1, the seventh character (index 6) must match,
                                    // and its value picks the next step: "T" compares the eighth
                                    // character, while any other value checks the module software
                                    // version.
                                    string motecCtrlTypeDev = fwType.Substring(6, 1);
                                    if (string.Compare(motecCtrlTypeFile, motecCtrlTypeDev, StringComparison.OrdinalIgnoreCase) != 0)
                                    {
                                        return new ConsistentCheckResult(CodeCheckErrors.TypeKeyCheck, motecCtrlTypeFile, motecCtrlTypeDev);
                                    }

                                    // only continue if motec
                                    if (string.Compare(motecCtrlTypeFile, "T", StringComparison.OrdinalIgnoreCase) != 0)
                                    {
                                        // Check firmware version
                                        if (readResults.TryGetValue(CodeDescriptionTag.ModuleSwVersion, out value))
                                        {
                                            if (value != null &&
                                                !value.HasError &&
                                                value.ResultObject != null &&
                                                !string.IsNullOrEmpty(value.ResultObject.ToString()))
                                            {
                                                // Only the first two characters of the version are
                                                // parsed, so "08.01" gives 8 and "11.02" gives 11. A
                                                // shorter string reaches the outer catch and gives
                                                // ArgumentException, and a non-numeric one passes.
                                                var major = value.ResultObject.ToString().Substring(0, 2);
                                                int version;
                                                if (!int.TryParse(major, out version))
                                                {
                                                    return new ConsistentCheckResult(true);
                                                }

                                                // Type "V" needs major 8 or higher and type "E"
                                                // major 3 or higher. Any other type compares against
                                                // characters 10 and 11 (index 9) of fwType instead
                                                // of a fixed limit.
                                                if (string.Compare(motecCtrlTypeFile, "V", StringComparison.OrdinalIgnoreCase) == 0)
                                                {
                                                    // C02 / C23: version only to check
                                                    if (version < 8)
                                                    {
                                                        return new ConsistentCheckResult(CodeCheckErrors.FirmwareVersionCheck, major, "8");
                                                    }
                                                }
                                                else if (string.Compare(motecCtrlTypeFile, "E", StringComparison.OrdinalIgnoreCase) == 0)
                                                {
                                                    if (version < 3)
                                                    {
                                                        return new ConsistentCheckResult(CodeCheckErrors.FirmwareVersionCheck, major, "8");
                                                    }
                                                }
                                                else
                                                {
                                                    int fwVers;
                                                    if (!int.TryParse(fwType.Substring(9, 2), out fwVers))
                                                    {
                                                        return new ConsistentCheckResult(true);
                                                    }

                                                    // Device and firmware must lie on the same side of
                                                    // 10: device "11.02" with firmware 09 fails, while
                                                    // device "09.01" with firmware 08 passes. Unparsable
                                                    // firmware digits pass.
                                                    if ((version >= 10 && fwVers < 10) || (version < 10 && fwVers >= 10))
                                                    {
                                                        // firmware is greater equal 10.x.x or less equal 9.x.x
                                                        return new ConsistentCheckResult(CodeCheckErrors.FirmwareVersionCheck, major, "10");
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // A ModuleSwVersion entry that failed or is empty
                                                // gives FirmwareVersionMissing, and an absent entry
                                                // skips the version check.
                                                return new ConsistentCheckResult(CodeCheckErrors.FirmwareVersionMissing);
                                            }
                                        }
                                    }
                                    else // check type key
                                    {
                                        // Check type key
                                        string ctrTypeFile = firmwareTypeString.Substring(7, 1);
                                        // For type "T", the eighth character must match, and a
                                        // mismatch reports the full strings.
                                        string ctrTypeDev = fwType.Substring(7, 1);
                                        if (string.Compare(ctrTypeFile, ctrTypeDev, StringComparison.OrdinalIgnoreCase) != 0)
                                        {
                                            return new ConsistentCheckResult(CodeCheckErrors.TypeKeyCheck, firmwareTypeString, fwType);
                                        }
                                    }

                                    // only read and check IW1 via FTP, but not under USB or EtherNET/IP
                                    // check if IW1 is greater than 9 if controller is V1 inside main firmware 38.4.11
                                    if (downloadConnection == "FTP" &&
                                        string.Compare(motecCtrlTypeFile, "V", StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        if (readResults.TryGetValue(CodeDescriptionTag.ModuleSwVersion, out value))
                                        {
                                            if (value != null &&
                                                !value.HasError &&
                                                value.ResultObject != null &&
                                                !string.IsNullOrEmpty(value.ResultObject.ToString()))
                                            {
                                                // For define "FTP" with type "V", the main version
                                                // before the first '.' must be 9 or more, and the
                                                // Ethernet module version must be present and
                                                // accepted. Here an absent ModuleSwVersion entry
                                                // gives FirmwareVersionMissing, while a failed or
                                                // empty one goes unchecked.
                                                string[] firmwareParts = value.ResultObject.ToString().Split('.');
                                                if (!firmwareParts.Any())
                                                {
                                                    return new ConsistentCheckResult(CodeCheckErrors.FirmwareVersionFormat);
                                                }

                                                int firmwareMainVersion;
                                                if (!int.TryParse(firmwareParts[0], out firmwareMainVersion))
                                                {
                                                    return new ConsistentCheckResult(CodeCheckErrors.FirmwareVersionFormat);
                                                }
                                                if (firmwareMainVersion < 9) // < 9
                                                {
                                                    return new ConsistentCheckResult(CodeCheckErrors.FirmwareVersionCheck, firmwareParts[0], "9");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            return new ConsistentCheckResult(CodeCheckErrors.FirmwareVersionMissing);
                                        }

                                        if (readResults.TryGetValue(CodeDescriptionTag.EthernetModuleVersion, out value))
                                        {
                                            if (!CheckMotecEthernetModuleVersion(value))
                                            {
                                                return new ConsistentCheckResult(CodeCheckErrors.EthernetModuleVersionCheck);
                                            }
                                        }
                                        else
                                        {
                                            return new ConsistentCheckResult(CodeCheckErrors.EthernetModuleVersionMissing);
                                        }
                                    }
                                    break;
                            }
                        }
                        // Every path through the switch that did not return ends here as a pass,
                        // and so do prefixes without a case.
                        return new ConsistentCheckResult(true);
                    }

                    // The prefixes differ. For IFirmwarei300 with code-based checks enabled, both
                    // branches return TypeKeyCheck and differ only in the values reported: the
                    // firmware's two-character prefix with the device prefix when the
                    // two-character prefixes differ, the firmware's is "I5" and the device's is
                    // not "XX"; both full prefixes otherwise. With checks disabled, the code
                    // continues below.
                    if (fw is IFirmwarei300)
                    {
                        string oldStyleFwTyp = fwTyp.Substring(0, 2);
                        string oldStyleDev = dev.Substring(0, 2);
                        if (string.Compare(oldStyleFwTyp, oldStyleDev, StringComparison.OrdinalIgnoreCase) != 0 && !FirmwareLoaderStartUp.DisableCodeBasedChecks &&
                            !oldStyleDev.ToUpper().Equals("XX") &&
                            oldStyleFwTyp.ToUpper()=="I5")
                        {
                            return new ConsistentCheckResult(CodeCheckErrors.TypeKeyCheck, oldStyleFwTyp, dev);
                        }
                        else
                        {
                            if (!FirmwareLoaderStartUp.DisableCodeBasedChecks)
                            {
                                return new ConsistentCheckResult(CodeCheckErrors.TypeKeyCheck, fwTyp, dev);
                            }
                        }
                    }
                    // Hack to verify I/O module types for 9400
                    if (string.Compare(dev.Substring(1,2), fwTyp.Substring(0,2), StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // Second chance when the device prefix without its first character equals
                        // the firmware's first two characters, for example device "E94" against a
                        // firmware key starting "94". E94 and E84 devices then get their own type
                        // checks, and any other match passes. Without such a match, the fallback
                        // test after the try block decides.
                        switch (dev)
                        {
                            case "E94":
                                // An E94 device whose sixth character is "S" is rejected here.
                                String ioSafetyOffFile = firmwareTypeString.Substring(5, 1);
                                if (string.Compare(ioSafetyOffFile, "S", System.StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    return new ConsistentCheckResult(CodeCheckErrors.TypeKeyCheck, ioSafetyOffFile, "S");
                                }
                                break;

                            case "E84":
                                // An E84 device needs "A" as its fourth character, "S" as its
                                // seventh, and a readable module software major below 10. "10.01"
                                // fails and "09.05" passes; an unparsable or missing version
                                // passes.
                                string functionSafety = firmwareTypeString.Substring(3, 1);
                                if (string.Compare(functionSafety, "A", StringComparison.OrdinalIgnoreCase) != 0)
                                {
                                    return new ConsistentCheckResult(CodeCheckErrors.TypeKeyCheck, functionSafety, "A");
                                }
                                string safetyModul = firmwareTypeString.Substring(6, 1);
                                if (string.Compare(safetyModul, "S", StringComparison.OrdinalIgnoreCase) != 0)
                                {
                                    return new ConsistentCheckResult(CodeCheckErrors.TypeKeyCheck, safetyModul, "S");
                                }
                                if (readResults.TryGetValue(CodeDescriptionTag.ModuleSwVersion, out value) &&
                                    value != null &&
                                    !value.HasError &&
                                    value.ResultObject != null &&
                                    !string.IsNullOrEmpty(value.ResultObject.ToString()))
                                {
                                    var major = value.ResultObject.ToString().Substring(0, 2);
                                    int version;
                                    if (!int.TryParse(major, out version))
                                    {
                                        return new ConsistentCheckResult(true);
                                    }
                                    if (version >= 10)
                                    {
                                        // firmware is greater equal 10.x.x
                                        return new ConsistentCheckResult(CodeCheckErrors.FirmwareVersionCheck, major, "10");
                                    }
                                }
                                break;
                        }
                        return new ConsistentCheckResult(true);
                    }

                }
                catch (ArgumentOutOfRangeException)
                {
                    // Any index out of range in the blocks above ends here, and the strings are
                    // not reported.
                    return new ConsistentCheckResult(CodeCheckErrors.ArgumentException);
                }
            }

            // Fallback for everything not decided above: type keys containing I300, I400, I5 or
            // CX00 pass, and every other key fails with TypeKeyCheck and both type strings.
            // firmwareTypeString is empty when no device string was used.
            if (fwType.ToUpper(CultureInfo.InvariantCulture).Contains("I300") ||
                fwType.ToUpper(CultureInfo.InvariantCulture).Contains("I400") ||
                fwType.ToUpper(CultureInfo.InvariantCulture).Contains("I5") ||
                fwType.ToUpper(CultureInfo.InvariantCulture).Contains("CX00"))
            {
                return new ConsistentCheckResult(true);
            }

            return new ConsistentCheckResult(CodeCheckErrors.TypeKeyCheck, firmwareTypeString, fwType);
        }

        /// <summary>
        /// Turns a 9400 hardware revision into the text used in error results. B0003 and B0004 both
        /// give "Rev 3", and any other value gives an empty string.
        /// </summary>
        private static string GetRevisionString(HwVersion9400 fw94HwVersion)
        {
            switch (fw94HwVersion)
            {
                case HwVersion9400.B0001:
                    return "Rev 1";
                case HwVersion9400.B0002:
                    return "Rev 2";
                case HwVersion9400.B0003:
                case HwVersion9400.B0004: // 9400 Rev 4 should fit for Rev 3 firmware
                    return "Rev 3";
                case HwVersion9400.B0005:
                    return "Rev 5";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Accepts an Ethernet module version of at least 2.9, judged from the first two
        /// dot-separated parts. "3.0" and "2.10" pass, while "2.8", "1.9", "2" and a failed or null
        /// read fail. Parts after the second are ignored, and the minor part is parsed only when
        /// the major part is 2.
        /// </summary>
        private static bool CheckMotecEthernetModuleVersion(IResult<IItemDefinition, object> readEthernetModuleVersion)
        {
            if (readEthernetModuleVersion != null &&
                !readEthernetModuleVersion.HasError &&
                readEthernetModuleVersion.ResultObject != null &&
                !string.IsNullOrEmpty(readEthernetModuleVersion.ResultObject.ToString()))
            {
                string[] ethVerParts = readEthernetModuleVersion.ResultObject.ToString().Split('.');
                if (!ethVerParts.Any() || ethVerParts.Length < 2)
                {
                    return false;
                }

                int ethernetMainVersion;
                if (!int.TryParse(ethVerParts[0], out ethernetMainVersion))
                {
                    return false;
                }
                if (ethernetMainVersion < 2)
                {
                    return false;
                }
                if (ethernetMainVersion == 2)
                {
                    int ethernetMinVersion;
                    if (!int.TryParse(ethVerParts[1], out ethernetMinVersion))
                    {
                        return false;
                    }
                    if (ethernetMinVersion < 9)
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// determines a allowance for flash memory based on the device read result
        /// </summary>
        /// <returns>true if memory is available else false</returns>
        public static bool CheckMemoryAvailable(Dictionary<CodeDescriptionTag, IResult<IItemDefinition, object>> readResults)
        {
            // Returns true, meaning memory is available, whenever the information is absent: null
            // or empty results, no BackupRestore entry, or a failed read.
            if (readResults == null || !readResults.Any())
            {
                return true;
            }

            if (! readResults.TryGetValue(CodeDescriptionTag.BackupRestore, out IResult<IItemDefinition, object> value))
            {
                return true;
            }

            if (value == null || value.HasError)
            {
                       return true;
            }

            // Otherwise the value must convert to a byte equal to 1. 0, 3 or a null value give
            // false, and a value that cannot be converted also gives false.
            try
            {
                // x01.4 - Flash-Data Flag
                return 0x1 == Convert.ToByte(value.ResultObject);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool UseOldPort(IDictionary<CodeDescriptionTag, object> onlineValueCache)
        {
            if (onlineValueCache == null || !onlineValueCache.Any() || !onlineValueCache.TryGetValue(CodeDescriptionTag.ModuleSwVersion, out object osValue))
            {
                return false;
            }

            if (osValue == null || string.IsNullOrEmpty(osValue.ToString()))
            {
                return false;
            }

            var parts = osValue.ToString().Split('.');
            if (parts.Length != 4)
            {
                return false;
            }
            
            // Depends on the second and first version part
            for(var i = 0; i < 3; i++)
            {

                // Parts are parsed one at a time, so a non-numeric part gives false only if no
                // earlier part has decided the result. The fourth part is counted but never
                // parsed.
                if (!int.TryParse(parts[i], out int ver))
                {
                    return false;
                }

                switch (i)
                {
                    case 0: // First
                    {
                        switch (ver)
                        {
                            case 1:
                                break;

                            case 0:
                                return true;

                            default:
                                return false;
                        }
                    }

                    break;

                case 1: // Second
                    
                    if (ver != 0)
                    {
                        return false;
                    }
                    break;

                case 2: // third
                    if (ver < 4)
                    {
                        return true;
                    }
                    break;
                }
            }

            // Reached when the third part is 4 or more after "1.0".
            return false;
        }

        public static ReadOnlyCollection<IRawCodeDescription> GetOpticalTrackingCodeSequence(IFirmware firmware, IFirmwareProvider fwProvider, bool activate)
        {
            // Passes the call straight to the firmware provider without further logic.
            return fwProvider.GetOpticalTrackingCodeSequence(firmware, activate);
        }
    }
}
