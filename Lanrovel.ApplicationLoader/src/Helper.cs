/*
 * Prepares and starts transfers of application data (parameter sets, firmware project files,
 * program binaries and curve files) to a device through the platform's download services.
 * DoDownload first works out the data type of the file. It then inhibits the controller and stops
 * the application where the device supports that. Next it builds a typed download transfer with
 * its values and hands it to the data transfer manager to run. The instance keeps the running
 * TransferProcess, the warning flags and the safety data captured by a complete parameter
 * download, which LoadSafetyData needs afterwards. The static helpers classify devices by identity
 * strings, format package names and map message keys to resource texts.
 */
namespace Lanrovel.ApplicationLoader
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Collections.Generic;
    using Lanrovel.Engineering.LforceFilesTransfer.Contracts.Model;
    using Lanrovel.Engineering.ParameterSetTransfer.Contracts.Model;
    using Lanrovel.Engineering.ParameterSetTransfer.Contracts.Services;
    using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
    using Lanrovel.Engineering.DataTransferManager.Contracts.Services;
    using Lanrovel.Engineering.ApplicationData.Contracts.Model;
    using Lanrovel.Engineering.ApplicationData.Contracts.Services;
    using Lanrovel.Engineering.Device.Contracts.Services;
    using Lanrovel.Engineering.ParameterFileManager.Contracts.Model;
    using Lanrovel.Engineering.ParameterFileManager.Contracts.Services;
    using Lanrovel.Engineering.LforceFilesTransfer.Contracts.Services;
    using Lanrovel.Engineering.ProgramBinFileTransfer.Contracts.Model;
    using Lanrovel.Engineering.ProgramBinFileTransfer.Contracts.Services;
    using Lanrovel.Engineering.CurveLC7FileTransfer.Contracts.Model;
    using Lanrovel.Engineering.CurveLC7FileTransfer.Contracts.Services;
    using Lanrovel.Engineering.Lxd.Common;
    using Lanrovel.Engineering.Lxd.Code;
    using Lanrovel.Engineering.Ldp;
    using Lanrovel.Engineering.Parameter.Contracts.Model;
    using Lanrovel.Model.Device;
    using Lanrovel.Engineering;
    using Lanrovel.Engineering.PackageManagement.Contracts.Services;
    using Xceed.FileSystem;

    /// <summary>
    /// Instance members (TransferProcess, SafetyDataStore, the warning flags) describe one download
    /// sequence. TmpBinFile and IsOEMDataSave are static, so every Helper instance shares them.
    /// </summary>
    internal class Helper
    {
        /// <summary>
        /// Result of the two resource lookups at the end of this class. Text holds the resolved or
        /// passed-through message, and Debug flags message ids above 1000.
        /// </summary>
        public class NotifyProgressTextResult
        {
            public string Text { get; set; }
            /// <summary>
            /// Set only when the parsed id is greater than 1000, so id 1000 itself counts as a
            /// normal message and 1001 as a debug one.
            /// </summary>
            public bool Debug { get; set; }
        }

        /// <summary>
        /// Keys of the additionalData dictionary handed to DoDownload. Every value is a string that
        /// DoDownload parses according to its key: numbers for ApplicationNumber,
        /// MotorCommunicationParameterSetting and BackupData, and plain text for the address,
        /// credentials and paths.
        /// </summary>
        public enum AdditionalDataKey
        {
            None = 0,
            MotorCommunicationParameterSetting = 1,
            ApplicationNumber = 2,
            Lc9File = 3,
            Ip = 4,
            FtpUser = 5,
            FtpPassword = 6,
            BackupData = 7,
            StorePath = 8
        }
        /// <summary>
        /// Error codes in blocks that share the third hex digit, one block per name prefix. For
        /// example 0xC1xx holds the Gdc read errors, 0xC2xx the Pdb errors and 0xC4xx the Partrans
        /// errors. A new code belongs at the end of its block.
        /// </summary>
        public const int ErrorFileIoError = 0xC000;
        public const int ErrorInvalidHandle = 0xC001;
        public const int ErrorGdcErrReadingGdcParlistfile = 0xC100;
        public const int ErrorGdcErrInSectionParamset = 0xC101;
        public const int ErrorGdcCantFindSectionParamset = 0xC102;
        public const int ErrorGdcCantReadUserInfo = 0xC103;
        public const int ErrorGdcCantReadPdbId = 0xC104;
        public const int ErrorGdcCantReadRtsName = 0xC105;
        public const int ErrorGdcCantReadVarVersion = 0xC106;
        public const int ErrorPdbCantFindCode = 0xC200;
        public const int ErrorPdbCantFindDefaultTypes = 0xC201;
        public const int ErrorPdbCantFindParams = 0xC202;
        public const int ErrorPdbErrReadingPdb = 0xC203;
        public const int ErrorPdbCantReadPdbId = 0xC204;
        public const int ErrorPdbCantReadParamset = 0xC205;
        public const int ErrorPdbCantReadSwidB = 0xC206;
        public const int ErrorPdbUnkownParamset = 0xC207;
        public const int ErrorErrDownload = 0xC300;
        public const int ErrorPrgDwnldHwDoesNotMatch = 0xC301;
        public const int ErrorPrgDwnldProjectTooOld = 0xC302;
        public const int ErrorPrgDwnldAbort = 0xC303;
        public const int ErrorPrgDwnldErrCopyPrg = 0xC304;
        public const int ErrorPartransPdbNotInPath = 0xC400;
        public const int ErrorPartransNoTransferlist = 0xC401;
        public const int ErrorPartransErrorOverflow = 0xC402;
        public const int ErrorPartransPerpareFailed = 0xC403;
        public const int ErrorPartarnsEkzsDoNotMatch = 0xC404;
        public const int ErrorPartransErrorCreateTransferlist = 0xC405;
        public const int ErrorPartransCantFindPdbIni = 0xC406;
        public const int ErrorPartransRtsInParDatNewer = 0xC407;
        public const int ErrorScriptErrGetComParameter = 0xC500;
        public const int ErrorBatchErrOpenProtocol = 0xC501;
        public const int ErrorBatchErrOpenScript = 0xC502;
        public const int ErrorBatchErrOpenBinfile = 0xC503;
        public const int ErrorBatchErrOpenParfile = 0xC504;
        public const int ErrorInsufficientLicense = 0xC505;
        public const int ErrorLzsIsOffline = 0xC600;
        public const int ErrorUnkownLzs = 0xC601;
        public const int ErrorCantReadFifEkz = 0xC602;
        public const int ErrorCantReadFifId = 0xC603;
        public const int ErrorAddDataErrCopy = 0xC604;
        public const int ErrorAddDataAreUpToDate = 0xC605;
        public const int ErrorAddDataDoNotTransfer = 0xC606;
        public const int ErrorBatchErrOpenAddDataFile = 0xC607;
        public const int ErrorNoBusserverSpecified = 0xC608;
        public const int ErrorServerNotRunning = 0xC609;
        public const int ErrorErrorAddItem = 0xC60A;
        public const int ErrorErrorReadItem = 0xC60B;
        public const int ErrorErrorWriteItem = 0xC60C;
        public const int ErrorErrorCreateInst = 0xC60D;
        public const int ErrorCTryRescan = 0xC60E;
        public const int ErrorCantReadAifEkz = 0xC60F;
        public const int ErrorCLoadUnprotected = 0xC610;
        public const int ErrorErrEFailParamDlCanceled = 0xC611;
        public const int ErrorErrEFailParamDlNotCanceled = 0xC612;
        public const int ErrorErrSpecialCodeAfterBinDownload = 0xC613;
        public const int ErrorBatchErrOpen9400ApplXml = 0xC700;
        public const int ErrorESocdStartSps = 0xC701;
        public const int ErrorESocdSetRsp = 0xC702;
        public const int ErrorESocdSetQsp = 0xC703;
        public const int ErrorESocdSetSpsStop = 0xC704;
        public const int ErrorBatchErrCheck9400DevConfig = 0xC705;
        public const int ErrorBatchErrorLoadLogfile = 0xC706;
        public const int ErrorEScod9400PrgCheck = 0xC707;
        public const int ErrorEScodCheckModules = 0xC708;
        public const int ErrorESocdCmdRespNoMatch = 0xC709;
        public const int ErrorE9400ReadC200 = 0xC70A;
        public const int ErrorE9400ReadC099 = 0xC70B;
        public const int ErrorE9400ReadC2033 = 0xC70C;
        public const int ErrorE9400ReadC2034 = 0xC70D;
        public const int ErrorE9400ReadC2035 = 0xC70E;
        public const int ErrorE9400ReadC2036 = 0xC70F;
        public const int ErrorESocdDlChainBase = 0xC800;
        /// <summary>
        /// Unlike the blocks above, these batch error codes are decimal and sit outside the 0xC000
        /// range.
        /// </summary>
        public const int ErrorExBatchInvalidNumberOfParameters = 8001;
        public const int ErrorExBatchInvalidIp = 8002;
        public const int ErrorExBatchNoPasswordFileInLfl = 8005;
        public const int ErrorExBatchInvalidPassword = 8006;

        /// <summary>
        /// messageType is the severity or category the caller chooses. DoDownload passes 4 after a
        /// failed controller or application state change and 2 for parameter value warnings.
        /// message is the text that the log file returned for that line.
        /// </summary>
        public delegate void MessageEventHandler(int messageType, string message, int error);
        /// <summary>
        /// Raised synchronously from DoDownload; the null-conditional invoke means nothing happens
        /// when no handler is attached.
        /// </summary>
        public event MessageEventHandler Message;

        /// <summary>
        /// DoDownload casts the parsed MotorCommunicationParameterSetting value to this enum
        /// without range checks. A value such as 7 becomes an unnamed member, and
        /// HandleMotorCommunicationParameters then excludes nothing for it.
        /// </summary>
        public enum MotorCommunicationParameterSelection
        {
            None = 0,
            WithoutMotorCommunication = 1,
            WithoutCommunication = 2,
            WithoutMotor = 3
        }

        /// <summary>
        /// Replaced by every successful DoDownload and SaveParameterSets call, so it always refers
        /// to the most recently started process.
        /// </summary>
        public ITransferProcess TransferProcess { get; set; }

        /// <summary>
        /// Backing fields for the injected services below. Each getter fills them on first use
        /// through SystemManager.InjectServices.
        /// </summary>
        private IApplicationDataProvider appDataProvider;
        private IParameterFileManager parameterFileManager;
        private IApplicationState applicationState;
        private IControllerState controllerState;
        /// <summary>
        /// Shared by all instances. Once DoDownload stores a path here, GetTmpFile returns that
        /// cached value on every later call.
        /// </summary>
        public static string TmpBinFile;
        /// <summary>
        /// DoDownload sets these flags to true when it logs an unknown or invalid value and never
        /// sets them back to false.
        /// </summary>
        public bool UnknownParameters { get; internal set; }
        public bool InvalidParameters { get; internal set; }
        /// <summary>
        /// Copied into ISaveParameterSet.IsDataToBeSavedInOEMUser by SaveParameterSets just before
        /// it checks whether saving is possible.
        /// </summary>
        public static bool IsOEMDataSave { get; set; }
        /// <summary>
        /// Reset to null at the start of every DoDownload. Only the ICompleteParameterSetDownload
        /// paths fill it, and LoadSafetyData refuses to run while it is null.
        /// </summary>
        public IDictionary<AbstractFile, string> SafetyDataStore { get; internal set; }
        /// <summary>
        /// Log ids passed as the first argument of WriteLogLineInternalInfo and
        /// WriteLogLineInternalWarning, so that each log line is tagged with the step that wrote
        /// it.
        /// </summary>
        public const int LogidPrgStart = 1;
        public const int LogidPrgExit = 2;
        public const int LogidLogin = 3;
        public const int LogidLogout = 4;
        public const int LogidOpenBin = 5;
        public const int LogidPrepareDownload = 6;
        public const int LogidDownload = 7;
        public const int LogidSpsStart = 8;
        public const int LogidSpsStop = 9;
        public const int LogidOpenParset = 10;
        public const int LogidOpenPdb = 11;
        public const int LogidGetCodeFromPdb = 12;
        public const int LogidGetIntValFromPar = 13;
        public const int LogidParametertransfer = 14;
        public const int LogidStatustimer = 15;
        public const int LogidOpenScript = 16;
        public const int LogidProcessScript = 17;
        public const int LogidOpenAddData = 18;
        public const int LogidPrepareAddDatadownload = 19;
        public const int LogidDownloadAddData = 20;
        public const int LogidEnableDevice = 21;
        public const int LogidInhibitDevice = 22;
        public const int LogidParamSave = 23;
        public const int LogidNoValidBusserver = 24;
        public const int LogidSpsStateStart = 25;
        public const int LogidSpsStateStop = 26;
        public const int LogidCinhStateOn = 27;
        public const int LogidCinhStateOff = 28;
        public const int LogidCodesNotSendByDefine = 29;
        public const int LogidCodesNotSendByError = 30;
        public const int LogidSaveParamset = 31;
        public const int LogidDownloadProgApp = 32;
        public const int LogidStartRescan = 33;
        public const int LogidExtendReg = 34;
        public const int LogidOpen9400Appl = 35;
        public const int LogidIdent9400 = 36;
        public const int LogidApplicationtransfer = 37;

        /// <summary>
        /// Unity marks this property as an injection target. The getter also injects on demand, so
        /// the provider resolves even if the container has not built this instance.
        /// </summary>
        [Microsoft.Practices.Unity.Dependency]
        public IApplicationDataProvider AppDataProvider
        {
            get
            {
                if (appDataProvider == null)
                {
                    try
                    {
                        // Lets SystemManager fill the Dependency-marked properties of this object;
                        // the setter then stores the provider in appDataProvider.
                        SystemManager.InjectServices(this);
                    }
                    catch (Microsoft.Practices.Unity.ResolutionFailedException)
                    {
                        // A failed resolution gives null here instead of an exception. DoDownload
                        // relies on that through its null-conditional call and then returns null.
                        return null;
                    }
                }

                return appDataProvider;
            }

            set { appDataProvider = value; }
        }

        [Microsoft.Practices.Unity.Dependency]
        public IParameterFileManager ParameterFileManager
        {
            // Unlike AppDataProvider, this getter and the two below do not catch
            // ResolutionFailedException, so a failed resolution reaches the caller as an
            // exception.
            get
            {
                if (parameterFileManager == null)
                {
                    SystemManager.InjectServices(this);
                }
                return parameterFileManager;
            }

            set { parameterFileManager = value; }
        }

        [Microsoft.Practices.Unity.Dependency]
        public IApplicationState ApplicationState
        {
            get
            {
                if (applicationState == null)
                {
                    SystemManager.InjectServices(this);
                }
                return applicationState;
            }

            set { applicationState = value; }
        }

        [Microsoft.Practices.Unity.Dependency]
        public IControllerState ControllerState
        {
            get
            {
                if (controllerState == null)
                {
                    SystemManager.InjectServices(this);
                }
                return controllerState;
            }

            set { controllerState = value; }
        }

        /// <summary>
        /// Returns a cached path once set. Otherwise it builds the directory
        /// Lanrovel\Temp\ApplicationLoader under the machine-wide application data folder and
        /// returns a fixed file name in it. Any failure gives an empty string, which callers treat
        /// as "no temp file".
        /// </summary>
        public static string GetTmpFile()
        {
            // Returns the stored path without checking that the directory still exists.
            if (!string.IsNullOrEmpty(TmpBinFile))
            {
                return TmpBinFile;
            }

            //create the temporary directory
            try
            {
                // The machine-wide application data folder is read from the registry. A missing
                // value skips straight to the final empty-string return.
                object dir = RegistryReader.GetValueFromLocalMachine(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", "Common AppData", true);
                if (dir != null)
                {
                    string dirpath = Path.Combine(dir.ToString(), @"Lanrovel\Temp\ApplicationLoader");
                    DirectoryInfo dirInfo = new DirectoryInfo(dirpath);
                    try
                    {
                        if (!dirInfo.Exists)
                        {
                            dirInfo.Create();
                        }
                        // The name is fixed, so all callers share one temporary file. Nothing here
                        // records the path; DoDownload stores it in TmpBinFile.
                        return Path.Combine(dirpath, "ExtendedTempBinFile.bin");
                    }
                    catch (Exception)
                    {
                        return string.Empty;
                    }
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the started transfer, or null when nothing could be prepared. The steps run in a
        /// fixed order: resolve the data type, inhibit the controller, stop the application, build
        /// the transfer for the data type, then create and start a transfer process. Both state
        /// changes happen before any download service is resolved. A later null return therefore
        /// still leaves the device inhibited and stopped as set here.
        /// </summary>
        public ITransfer DoDownload(string applicationFile, bool startController, bool enableController, IDevice device, IDictionary<Helper.AdditionalDataKey, string> additionalData, NonBusServerCommunication downloadCommunication, ITransferMessageHandler messageHandler, OldStyleLogFile logFile)
        {
            // An unresolvable provider, an unknown file type or a file without abstract files all
            // lead to the null return below, before the device is touched.
            IApplicationDataFile appData = AppDataProvider?.DetermineApplicationDataType(applicationFile);
            Lanrovel.Engineering.IReadOnlyCollection<AbstractFile> df = appData?.ApplicationDataAbstractFiles;
            if (df == null)
            {
                return null;
            }

            // Cleared up front so that LoadSafetyData cannot reuse safety data from an earlier
            // download after this one takes a different path.
            SafetyDataStore = null;
            ITransfer transfer = null;
            if (ControllerState.HasControllerState(device))
            {
                // Devices that IsDrivePlc matches skip inhibiting altogether, even though they
                // report a controller state.
                if (!Helper.IsDrivePlc(device))
                {
                    IControllerStateResult r = ControllerState.SetControllerState(device, Lanrovel.Model.Device.ControllerState.Inhibited);
                    // For devices matched by IsISeriesMotec a failed set request is ignored. The
                    // read-back loop below still has to see Inhibited, or the download is refused.
                    if (r.HasError && !Helper.IsISeriesMotec(device))
                    {
                        string errorMessage = logFile.WriteLogLineInternalInfo(LogidInhibitDevice, Lanrovel.ApplicationLoader.Resources.Texts.Error_DisableController, 0);
                        Message?.Invoke(4, errorMessage, 0);
                        return null;
                    }

                    // The do-while polls the controller up to four times: n runs 1, 2, 3, 4, and
                    // the loop ends once n is 4 or after an error or an Inhibited reading. A
                    // device that needs longer to switch fails the check below.
                    int n = 0;
                    do
                    {
                        r = ControllerState.GetControllerState(device, false);
                        n++;
                    }
                    while (n <= 3 && (!r.HasError && r.Result != Lanrovel.Model.Device.ControllerState.Inhibited));

                    // The loop can end on an error, after four tries, or on success, so the state
                    // is checked again here.
                    if (r.HasError || r.Result != Lanrovel.Model.Device.ControllerState.Inhibited)
                    {
                        string errorMessage = logFile.WriteLogLineInternalInfo(LogidInhibitDevice, Lanrovel.ApplicationLoader.Resources.Texts.Error_DisableController, 0);
                        Message?.Invoke(4, errorMessage, 0);
                        return null;
                    }

                    // Success is written to the log and forwarded through the Message event before
                    // the application is stopped.
                    string message = logFile.WriteLogLineInternalInfo(LogidInhibitDevice, Lanrovel.ApplicationLoader.Resources.Texts.Info_ControllerInhibitSet, 0);
                    Message?.Invoke(LogidOpenScript, message, 0);
                }
            }

            // Only ReadWrite access is handled. Devices with read-only or no application state go
            // straight to the data type switch without being stopped.
            if (ApplicationState.HasApplicationState(device) == ApplicationStateAccess.ReadWrite)
            {
                IApplicationStateResult r = ApplicationState.SetApplicationState(device, Lanrovel.Model.Device.ApplicationState.Stopped);
                if (r.HasError)
                {
                    string errorMessage = logFile.WriteLogLineInternalInfo(LogidSpsStart, Lanrovel.ApplicationLoader.Resources.Texts.Info_ApplicationRunning, 0);
                    Message?.Invoke(4, errorMessage, 0);
                    return null;
                }

                // Same bounded polling as for the controller: at most four reads of the
                // application state before giving up.
                int n = 0;
                do
                {
                    r = ApplicationState.GetApplicationState(device, false);
                    n++;
                }
                while (n <= 3 && (!r.HasError && r.Result != Lanrovel.Model.Device.ApplicationState.Stopped));

                if (r.HasError || r.Result != Lanrovel.Model.Device.ApplicationState.Stopped)
                {
                    string errorMessage = logFile.WriteLogLineInternalInfo(LogidSpsStart, Lanrovel.ApplicationLoader.Resources.Texts.Info_ApplicationRunning, 0);
                    Message?.Invoke(4, errorMessage, 0);
                    return null;
                }

                string message = logFile.WriteLogLineInternalInfo(LogidSpsStart, Lanrovel.ApplicationLoader.Resources.Texts.Info_ApplicationStopped, 0);
                Message?.Invoke(LogidOpenScript, message, 0);
            }

            // The switch uses InternalIndex, while several checks inside it compare
            // DataType.Index. A parameter set file can therefore carry an Index such as
            // OS_9400PowerFirmware and take the firmware-style sub-paths below.
            switch (appData.DataType.InternalIndex)
            {
                case Lanrovel.Engineering.ApplicationData.Contracts.Model.ApplicationIndexes.ParameterSet_Param:
                case Lanrovel.Engineering.ApplicationData.Contracts.Model.ApplicationIndexes.ParameterSet_9400Snapshot:
                    // Parameterset
                    bool loadParams = false;
                    bool enableLanrovelDefault = false;
                    bool containsLanrovelDefault = false;

                    // Only GDC data of any other Index gets its Source and LoadLanrovelDefault
                    // read. For the two firmware indexes loadParams and containsLanrovelDefault
                    // stay false, and the flow takes the !loadParams path.
                    if (appData.DataType.Index != Lanrovel.Engineering.ApplicationData.Contracts.Model.ApplicationIndexes.OS_Firmware && appData.DataType.Index != Lanrovel.Engineering.ApplicationData.Contracts.Model.ApplicationIndexes.OS_9400PowerFirmware)
                    {
                        IApplicationDataFileGdc appDataGdc = appData as IApplicationDataFileGdc;
                        if (appDataGdc != null)
                        {
                            if (appDataGdc.LoadLanrovelDefault != null)
                            {
                                enableLanrovelDefault = appDataGdc.LoadLanrovelDefault.Value;
                            }

                            // A Customer source marks the file as holding Lanrovel defaults. That
                            // switches HandleMotorCommunicationParameters to its fixed code list
                            // and enables the OEM selection map further down.
                            switch (appDataGdc.Source)
                            {
                                case GdcDataSource.None:
                                case GdcDataSource.Lanrovel:
                                    loadParams = true;
                                    break;

                                case GdcDataSource.Customer:
                                    containsLanrovelDefault = true;
                                    break;
                            }
                        }
                    }

                    // loadParams is true only for GDC data whose source is None or Lanrovel. That
                    // data skips all selection and filtering below and goes through the else
                    // branch, which sends the whole evaluated set as parameter set 0.
                    if (!loadParams)
                    {
                        // The encoded type of the device's description picks the download service.
                        // Prefix IOFW5 uses IParameterSetDownload, anything else uses
                        // ICompleteParameterSetDownload.
                        string deviceType = (SystemManager.GetService<ILxdDescriptionManager>()).GetLxd(device).Identity.LanrovelSoftwareIdentification.EncodedType;

                        if (!string.IsNullOrEmpty(deviceType) && deviceType.StartsWith("IOFW5", StringComparison.OrdinalIgnoreCase))
                        {
                            IParameterSetDownload service = SystemManager.GetService<IParameterSetDownload>();

                            // A missing service leaves transfer null, so the method ends at the
                            // null check after the switch and starts nothing.
                            if (service == null)
                            {
                                break;
                            }

                            Dictionary<int, IEnumerable<IParameterValue>> paramSetValues = new Dictionary<int, IEnumerable<IParameterValue>>();
                            IParameterSetDownloadTransfer transfer2 = service.GetParameterSetDownloadTransfer(device);

                            if (transfer2 == null)
                            {
                                return null;
                            }

                            transfer = transfer2;
                            // The last argument is true here and false in the loadParams branch
                            // further down, and enableLanrovelDefault comes from the GDC file when
                            // one was read.
                            service.SetStartStopOptions(transfer2, false, false, startController, enableController, enableLanrovelDefault, true);

                            // For any Index other than OS_9400PowerFirmware, this path starts the
                            // transfer without calling SetValuesToDownload.
                            if (appData.DataType.Index != Lanrovel.Engineering.ApplicationData.Contracts.Model.ApplicationIndexes.OS_9400PowerFirmware)
                            {
                                break;
                            }

                            FileInfo ioParamFile = new FileInfo(appData.FullFileName);

                            if (!ioParamFile.Exists)
                            {
                                return null;
                            }

                            IParameterFileInfo ioParameterInfo = ParameterFileManager.ReadParameterFile(ioParamFile);
                            IParameterFileDataSet ioParameterSet = ParameterFileManager.EvaluateParameterFile(ioParameterInfo, device, true);
                            // An empty list stands in when evaluation gives no sets, so the loop
                            // below simply adds nothing.
                            IEnumerable<IParameterValue> selectableParams = new List<IParameterValue>();

                            if (ioParameterSet != null && ioParameterSet.ParameterSets.Count > 0)
                            {
                                selectableParams = ioParameterSet.ParameterSets[0].ValidParameterValues;
                            }

                            List<IParameterValue> paramList = new List<IParameterValue>();

                            foreach (IParameterValue p in selectableParams)
                            {
                                // Only parameters that can be written and downloaded are sent.
                                // Read-only values from the file are dropped silently, without a
                                // warning.
                                if (p.Parameter.Attributes.HasWriteAccess() && p.Parameter.Attributes.IsDownloadable())
                                {
                                    paramList.Add(p);
                                }
                            }

                            // IOFW5 devices always receive a single set numbered 0, built only
                            // from the first set in the file.
                            paramSetValues.Add(0, paramList);
                            service.SetValuesToDownload(transfer2, 0, paramSetValues);
                            break;
                        }

                        // The complete-download service handles devices that can receive several
                        // parameter sets and safety data at once.
                        ICompleteParameterSetDownload service2 = SystemManager.GetService<ICompleteParameterSetDownload>();

                        if (service2 == null)
                        {
                            break;
                        }

                        Dictionary<int, IEnumerable<IParameterValue>> paramSetValues2 = new Dictionary<int, IEnumerable<IParameterValue>>();
                        IParameterSetDownloadTransfer transfer3 = service2.GetParameterSetDownloadTransfer(device);

                        if (transfer3 == null)
                        {
                            return null;
                        }

                        transfer = transfer3;
                        service2.SetStartStopOptions(transfer3, false, false, startController, enableController);

                        // This sub-path reads FullFileName directly and ignores the abstract file
                        // list used further down.
                        if (appData.DataType.Index == Lanrovel.Engineering.ApplicationData.Contracts.Model.ApplicationIndexes.OS_9400PowerFirmware)
                        {
                            FileInfo fullParamFile = new FileInfo(appData.FullFileName);

                            if (!fullParamFile.Exists)
                            {
                                return null;
                            }

                            IParameterFileInfo fullParameterInfo = ParameterFileManager.ReadParameterFile(fullParamFile);
                            IParameterFileDataSet fullParameterSet = ParameterFileManager.EvaluateParameterFile(fullParameterInfo, device, true);
                            IEnumerable<IParameterValue> selectableParams = new List<IParameterValue>();

                            if (fullParameterSet != null && fullParameterSet.ParameterSets.Count > 0)
                            {
                                selectableParams = fullParameterSet.ParameterSets[0].ValidParameterValues;
                            }

                            // When the key is absent, the selection stays 0 (None). When present,
                            // Convert.ToUInt32 throws for text that is not a non-negative whole
                            // number.
                            uint parameterSelection = 0;

                            if (additionalData != null && additionalData.Count > 0)
                            {
                                string parameterGroup;
                                if (additionalData.TryGetValue(Helper.AdditionalDataKey.MotorCommunicationParameterSetting, out parameterGroup))
                                {
                                    parameterSelection = Convert.ToUInt32(parameterGroup, CultureInfo.InvariantCulture);
                                }
                            }

                            // Gets the ids to leave out; containsLanrovelDefault selects the fixed
                            // code list in HandleMotorCommunicationParameters.
                            ReadOnlyCollection<ParameterId> excludedParameters = HandleMotorCommunicationParameters(device, (MotorCommunicationParameterSelection)parameterSelection, containsLanrovelDefault, logFile);
                            List<IParameterValue> paramList = new List<IParameterValue>();

                            foreach (IParameterValue p in selectableParams)
                            {
                                // A parameter is sent only if it is not excluded and can be
                                // written and downloaded. Unlike the multi-set path, no warnings
                                // are logged for invalid or unknown values.
                                if (!excludedParameters.Contains(p.Parameter.Id) && p.Parameter.Attributes.HasWriteAccess() && p.Parameter.Attributes.IsDownloadable())
                                {
                                    paramList.Add(p);
                                }
                            }

                            paramSetValues2.Add(0, paramList);
                            service2.SetValuesToDownload(transfer3, 0, paramSetValues2);
                            // Storing the safety data here is what later allows LoadSafetyData to
                            // succeed.
                            SafetyDataStore = appData.SafetyDataAbstractFiles;
                            break;
                        }

                        // The file comes from the abstract list only if that list holds exactly
                        // one existing file. For Index OS_Firmware, a single entry in
                        // ApplicationDataFiles replaces it.
                        string stringFile = string.Empty;

                        if (df.Count == 1 && df[0].Exists)
                        {
                            stringFile = df[0].FullName;
                        }

                        if (appData.DataType.Index == Lanrovel.Engineering.ApplicationData.Contracts.Model.ApplicationIndexes.OS_Firmware)
                        {
                            Lanrovel.Engineering.IReadOnlyCollection<string> appDataFiles = appData.ApplicationDataFiles;
                            if (appDataFiles != null && appDataFiles.Count == 1)
                            {
                                stringFile = appDataFiles[0];
                            }
                        }

                        // Both sources can fail, for example with two abstract files and no
                        // OS_Firmware index, and the method then returns null with the transfer
                        // created but never started.
                        if (string.IsNullOrEmpty(stringFile))
                        {
                            return null;
                        }

                        FileInfo paramFile = new FileInfo(stringFile);
                        if (!paramFile.Exists)
                        {
                            return null;
                        }

                        IParameterFileInfo parameterInfo = ParameterFileManager.ReadParameterFile(paramFile);
                        // The true flag is used for the set that gets downloaded. The OEM map
                        // below evaluates the same file a second time with false.
                        IParameterFileDataSet parameterSetSI = ParameterFileManager.EvaluateParameterFile(parameterInfo, device, true);
                        uint selectedParameterGroup = 0;

                        if (additionalData != null && additionalData.Count > 0)
                        {
                            string parameterGroup;
                            if (additionalData.TryGetValue(Helper.AdditionalDataKey.MotorCommunicationParameterSetting, out parameterGroup))
                            {
                                selectedParameterGroup = Convert.ToUInt32(parameterGroup, CultureInfo.InvariantCulture);
                            }
                        }

                        IDictionary<int, IList<IParameterValue>> parameterMap = null;

                        // The OEM map only exists for files whose GDC source is Customer.
                        // Selection 1 (WithoutMotorCommunication) also leaves it null, because
                        // only 0, 2 and 3 build it.
                        if (containsLanrovelDefault)
                        {
                            switch (selectedParameterGroup)
                            {
                                case 0:
                                case 2:
                                case 3:
                                    {
                                        // parameterSetOEM is evaluated with false, so its values
                                        // for the selected codes are the ones merged back into the
                                        // downloaded sets below.
                                        IParameterFileDataSet parameterSetOEM = ParameterFileManager.EvaluateParameterFile(parameterInfo, device, false);
                                        parameterMap = new Dictionary<int, IList<IParameterValue>>();

                                        foreach (IParameterSetValues paraSetValue in parameterSetOEM.ParameterSets)
                                        {
                                            List<IParameterValue> selection = new List<IParameterValue>();

                                            foreach (IParameterValue p in paraSetValue.ValidParameterValues)
                                            {
                                                // Selections None and WithoutMotor take writable
                                                // CodeId(9) and CodeId(125) from each set. The fixed
                                                // exclusion list removes these two ids for
                                                // selections WithoutMotorCommunication and
                                                // WithoutCommunication.
                                                if (selectedParameterGroup == (uint)MotorCommunicationParameterSelection.None || selectedParameterGroup == (uint)MotorCommunicationParameterSelection.WithoutMotor)
                                                {
                                                    if (p.Parameter.Id == new CodeId(9) && p.Parameter.Attributes.HasWriteAccess())
                                                    {
                                                        selection.Add(p);
                                                        logFile.WriteLogLineInternalInfo(LogidOpenParset, string.Format(CultureSettings.RegionalSettings, "{0} (PS: {1}) - Add {2}", selectedParameterGroup, paraSetValue.Number, p.Parameter.Id));
                                                    }

                                                    if (p.Parameter.Id == new CodeId(125) && p.Parameter.Attributes.HasWriteAccess())
                                                    {
                                                        selection.Add(p);
                                                        logFile.WriteLogLineInternalInfo(LogidOpenParset, string.Format(CultureSettings.RegionalSettings, "{0} (PS: {1}) - Add {2}", selectedParameterGroup, paraSetValue.Number, p.Parameter.Id));
                                                    }
                                                }

                                                // Selections None and WithoutCommunication take
                                                // writable CodeId(58). The exclusion list removes it
                                                // for selections WithoutMotorCommunication and
                                                // WithoutMotor.
                                                if (selectedParameterGroup == (uint)MotorCommunicationParameterSelection.None || selectedParameterGroup == (uint)MotorCommunicationParameterSelection.WithoutCommunication)
                                                {
                                                    if (p.Parameter.Id == new CodeId(58) && p.Parameter.Attributes.HasWriteAccess())
                                                    {
                                                        selection.Add(p);
                                                        logFile.WriteLogLineInternalInfo(LogidOpenParset, string.Format(CultureSettings.RegionalSettings, "{0} (PS: {1}) - Add {2}", selectedParameterGroup, paraSetValue.Number, p.Parameter.Id));
                                                    }
                                                }
                                            }

                                            // Keyed by the set number from the file.
                                            // Dictionary.Add throws if two sets in the OEM
                                            // evaluation share a number.
                                            parameterMap.Add(paraSetValue.Number, selection);
                                        }
                                    }

                                    break;
                            }
                        }

                        // Built for every selection; for None it is empty, so nothing is removed
                        // below.
                        ReadOnlyCollection<ParameterId> parameterToBeRemoved = HandleMotorCommunicationParameters(device, (MotorCommunicationParameterSelection)selectedParameterGroup, containsLanrovelDefault, logFile);
                        // If the device's set count differs from the number of sets in the file,
                        // only the first set of the file is sent. Example: the device reports 5
                        // and the file holds 1, so pss2 becomes 1.
                        int pss2 = service2.NumberOfParameterSets(device);

                        if (pss2 != parameterSetSI.ParameterSets.Count)
                        {
                            pss2 = 1;
                        }

                        // Only counts 1 and 5 hand values to service2. Any other matching count
                        // reaches the break further down with no values passed.
                        if (pss2 == 1)
                        {
                            // Invalid and unknown values do not stop the download. Each one is
                            // logged as a warning, raised with message type 2 and recorded in the
                            // flags.
                            foreach (IParameterValue p in parameterSetSI.ParameterSets[0].InvalidParameterValues)
                            {
                                string error = logFile.WriteLogLineInternalWarning(LogidParametertransfer, string.Format(CultureInfo.InvariantCulture, Lanrovel.ApplicationLoader.Resources.Texts.InvalidParameterValue, p.Parameter.FullName, p.ValueText));
                                Message?.Invoke(2, error, 0);
                                InvalidParameters = true;
                            }

                            foreach (KeyValuePair<ParameterId, object> pair in parameterSetSI.ParameterSets[0].UnknownParameterValues)
                            {
                                string error = logFile.WriteLogLineInternalWarning(LogidParametertransfer, string.Format(CultureInfo.InvariantCulture, Lanrovel.ApplicationLoader.Resources.Texts.UnkownParameterValue, pair.Key, pair.Value));
                                Message?.Invoke(2, error, 0);
                                UnknownParameters = true;
                            }

                            // Works on a copy, so that items can be removed from toBeDownloaded
                            // while the original ValidParameterValues is being enumerated.
                            List<IParameterValue> toBeDownloaded = new List<IParameterValue>();
                            toBeDownloaded.AddRange(parameterSetSI.ParameterSets[0].ValidParameterValues);

                            foreach (IParameterValue p in parameterSetSI.ParameterSets[0].ValidParameterValues)
                            {
                                if (parameterToBeRemoved.Contains(p.Parameter.Id))
                                {
                                    logFile.WriteLogLineInternalInfo(LogidParametertransfer, string.Format(CultureSettings.RegionalSettings, "Remove parameter {0} from selection", p.Parameter.Id), 41, p.Parameter.Id.ToString());
                                    toBeDownloaded.Remove(p);
                                }
                            }

                            // The single-set path merges the OEM entry keyed 1 but sends it as set
                            // 0. An OEM value is added only if no value with the same id is
                            // already in the list. Example: selection WithoutCommunication removes
                            // 9 and 125 and keeps the file's own 58 if present, otherwise it adds
                            // the OEM 58.
                            if (parameterMap != null && parameterMap.TryGetValue(1, out IList<IParameterValue> oemValueList))
                            {
                                foreach (IParameterValue oemValue in oemValueList)
                                {
                                    bool exists = false;
                                    foreach (IParameterValue value in toBeDownloaded)
                                    {
                                        if (value.Parameter.Id == oemValue.Parameter.Id)
                                        {
                                            exists = true;
                                            logFile.WriteLogLineInternalInfo(0, string.Format(CultureSettings.RegionalSettings, "Parameter: {0} is in selection", oemValue.Parameter.Id), 0);
                                            break;
                                        }
                                    }

                                    if (!exists)
                                    {
                                        logFile.WriteLogLineInternalInfo(0, string.Format(CultureSettings.RegionalSettings, "Add parameter: {0} to selection", oemValue.Parameter.Id), 0);
                                        toBeDownloaded.Add(oemValue);
                                    }
                                }
                            }

                            // The single-set result is always key 0, and the count 0 passed to
                            // SetValuesToDownload matches that of the other single-set calls.
                            paramSetValues2.Add(0, toBeDownloaded);
                            service2.SetValuesToDownload(transfer3, 0, paramSetValues2);
                            SafetyDataStore = appData.SafetyDataAbstractFiles;
                        }

                        // The single-set path always ends here, because pss2 is then 1. The loop
                        // below runs only when device and file both have exactly 5 sets.
                        if (pss2 != 5)
                        {
                            break;
                        }

                        // Same warnings, exclusions and OEM merge as the single-set path, but per
                        // set and keyed by each set's own Number.
                        foreach (IParameterSetValues parameterSet in parameterSetSI.ParameterSets)
                        {
                            foreach (IParameterValue p in parameterSet.InvalidParameterValues)
                            {
                                string error = logFile.WriteLogLineInternalWarning(LogidParametertransfer, string.Format(CultureInfo.InvariantCulture, Lanrovel.ApplicationLoader.Resources.Texts.InvalidParameterValue, p.Parameter.FullName, p.ValueText));
                                Message?.Invoke(2, error, 0);
                                InvalidParameters = true;
                            }

                            foreach (KeyValuePair<ParameterId, object> pair in parameterSet.UnknownParameterValues)
                            {
                                string error = logFile.WriteLogLineInternalWarning(LogidParametertransfer, string.Format(CultureInfo.InvariantCulture, Lanrovel.ApplicationLoader.Resources.Texts.UnkownParameterValue, pair.Key, pair.Value));
                                Message?.Invoke(2, error, 0);
                                UnknownParameters = true;
                            }

                            List<IParameterValue> toBeDownloaded = new List<IParameterValue>();
                            toBeDownloaded.AddRange(parameterSet.ValidParameterValues);

                            foreach (IParameterValue p in parameterSet.ValidParameterValues)
                            {
                                if (parameterToBeRemoved.Contains(p.Parameter.Id))
                                {
                                    logFile.WriteLogLineInternalInfo(0, string.Format(CultureSettings.RegionalSettings, "Remove parameter: {0} from selection", p.Parameter.Id), 0);
                                    toBeDownloaded.Remove(p);
                                }
                            }

                            // The OEM entry is looked up by the same set number, so each set gets
                            // only the codes gathered from its matching OEM set.
                            if (parameterMap != null && parameterMap.TryGetValue(parameterSet.Number, out IList<IParameterValue> oemValueList))
                            {
                                foreach (IParameterValue oemValue in oemValueList)
                                {
                                    bool exists = false;

                                    foreach (IParameterValue value in toBeDownloaded)
                                    {
                                        if (value.Parameter.Id == oemValue.Parameter.Id)
                                        {
                                            exists = true;
                                            logFile.WriteLogLineInternalInfo(0, string.Format(CultureSettings.RegionalSettings, "(PS: {0}) Parameter: {1} is in selection", parameterSet.Number, oemValue.Parameter.Id), 0);
                                            break;
                                        }
                                    }

                                    if (!exists)
                                    {
                                        logFile.WriteLogLineInternalInfo(0, string.Format(CultureSettings.RegionalSettings, "(PS: {0}) Add parameter: {1} to selection", parameterSet.Number, oemValue.Parameter.Id), 0);
                                        toBeDownloaded.Add(oemValue);
                                    }
                                }
                            }

                            // Add throws on a repeated set number, so the file must number its
                            // five sets uniquely.
                            paramSetValues2.Add(parameterSet.Number, toBeDownloaded);
                        }

                        // transfer holds transfer3 at this point, so the cast always succeeds.
                        service2.SetValuesToDownload((IParameterSetDownloadTransfer)transfer, pss2, paramSetValues2);
                        SafetyDataStore = appData.SafetyDataAbstractFiles;
                        break;
                    }
                    else
                    {
                        // loadParams path for GDC data with source None or Lanrovel. Neither an
                        // exclusion list nor OEM merging applies here.
                        IParameterSetDownload service3 = SystemManager.GetService<IParameterSetDownload>();

                        if (service3 == null)
                        {
                            break;
                        }

                        IParameterSetDownloadTransfer transfer4 = service3.GetParameterSetDownloadTransfer(device);
                        if (transfer4 == null)
                        {
                            return null;
                        }

                        transfer = transfer4;
                        // The last argument is false in this branch.
                        service3.SetStartStopOptions(transfer4, false, false, startController, enableController, enableLanrovelDefault, false);

                        string stringFile = string.Empty;
                        if (df.Count == 1 && df[0].Exists)
                        {
                            stringFile = df[0].FullName;
                        }

                        if (string.IsNullOrEmpty(stringFile))
                        {
                            return null;
                        }

                        FileInfo paramFile = new FileInfo(stringFile);

                        if (!paramFile.Exists)
                        {
                            return null;
                        }

                        IParameterFileInfo parameterInfo = ParameterFileManager.ReadParameterFile(paramFile);
                        IParameterFileDataSet parameterSetSI = ParameterFileManager.EvaluateParameterFile(parameterInfo, device, true);
                        // DownloadParameterSetData splits the evaluation into values to send,
                        // invalid values and unknown values; only ParameterValues is sent, as set
                        // 0.
                        DownloadParameterSetData data = new DownloadParameterSetData(parameterSetSI);
                        Dictionary<int, IEnumerable<IParameterValue>> paramSetValues2 = new Dictionary<int, IEnumerable<IParameterValue>> { { 0, data.ParameterValues } };

                        foreach (IParameterValue p in data.InvalidParameterValues)
                        {
                            string error = logFile.WriteLogLineInternalWarning(LogidParametertransfer, string.Format(CultureInfo.InvariantCulture, Lanrovel.ApplicationLoader.Resources.Texts.InvalidParameterValue, p.Parameter.FullName, p.ValueText));
                            Message?.Invoke(2, error, 0);
                            InvalidParameters = true;
                        }

                        foreach (KeyValuePair<ParameterId, string> pair in data.UnknownParameterValues)
                        {
                            string error = logFile.WriteLogLineInternalWarning(LogidParametertransfer, string.Format(CultureInfo.InvariantCulture, Lanrovel.ApplicationLoader.Resources.Texts.UnkownParameterValue, pair.Key, pair.Value));
                            Message?.Invoke(2, error, 0);
                            UnknownParameters = true;
                        }

                        // No safety data is stored on this path, so a later LoadSafetyData call
                        // returns false.
                        service3.SetValuesToDownload(transfer4, 0, paramSetValues2);
                        break;
                    }

                case Lanrovel.Engineering.ApplicationData.Contracts.Model.ApplicationIndexes.OS_Firmware:
                case Lanrovel.Engineering.ApplicationData.Contracts.Model.ApplicationIndexes.OS_9400PowerFirmware:

                    // Defaults apply when additionalData is null or empty: application number 1
                    // and empty FTP fields.
                    uint applicationNumber = 1;
                    string ftpUser = string.Empty;
                    string ftpPassword = string.Empty;
                    string ip = string.Empty;
                    bool loadUnlocked = false;
                    IDataContentDescription dataContentDescription = null;
                    if (additionalData != null && additionalData.Count > 0)
                    {
                        string s;
                        if (additionalData.TryGetValue(AdditionalDataKey.ApplicationNumber, out s))
                        {
                            applicationNumber = Convert.ToUInt32(s, CultureInfo.InvariantCulture);
                        }

                        // The three lookups short-circuit. A missing key makes TryGetValue set its
                        // out variable to null, so ip, ftpUser or ftpPassword can be null instead
                        // of empty after a partial set of keys.
                        if (additionalData.TryGetValue(AdditionalDataKey.Ip, out ip) &&
                            additionalData.TryGetValue(AdditionalDataKey.FtpUser, out ftpUser) &&
                            additionalData.TryGetValue(AdditionalDataKey.FtpPassword, out ftpPassword))
                        {
                            string backupValue;
                            int doBackup;
                            // A backup is requested only by the exact integer 1. Text such as
                            // "true" or "2" leaves loadUnlocked false and the description null.
                            if (additionalData.TryGetValue(AdditionalDataKey.BackupData, out backupValue) &&
                                int.TryParse(backupValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out doBackup) &&
                                doBackup == 1)
                            {
                                // The device's data content description is read before the
                                // transfer is built and passed unchanged to the FTP parameter.
                                dataContentDescription = AppDataProvider.GetDataContentDescription(device);
                                loadUnlocked = true;
                            }
                        }
                    }

                    ILforceProjectFilesDownload filesDownloadService = SystemManager.GetService<ILforceProjectFilesDownload>();

                    if (filesDownloadService == null)
                    {
                        break;
                    }

                    ILforceProjectsFilesDownloadTransfer transfer5 = filesDownloadService.GetLforceProjectFilesDownloadTransfer(device);

                    if (transfer5 == null)
                    {
                        return null;
                    }

                    // For OS_9400PowerFirmware the wrapped transfer is what gets registered and
                    // returned, while options and values are still set on transfer5 itself.
                    if (appData.DataType.InternalIndex == Lanrovel.Engineering.ApplicationData.Contracts.Model.ApplicationIndexes.OS_9400PowerFirmware)
                    {
                        transfer = new Lanrovel.Gui.DataTransfer.DownloadDeviceApplicationTransfer(transfer5);
                    }
                    else
                    {
                        transfer = transfer5;
                    }

                    filesDownloadService.SetStartStopOptions(transfer5, false, false, startController, enableController);
                    LforceProjectsFilesDownloadParameter par;

                    // The communication path decides which constructor is used. Bus server uses
                    // only the application number, FTP the address, credentials and backup
                    // options, and Local the address and a store path.
                    switch (downloadCommunication)
                    {
                        case NonBusServerCommunication.BusServer:
                            par = new LforceProjectsFilesDownloadParameter(applicationNumber);
                            break;
                        case NonBusServerCommunication.Ftp:
                            par = new LforceProjectsFilesDownloadParameter(ip, ftpUser, ftpPassword, loadUnlocked, dataContentDescription);
                            break;
                        case NonBusServerCommunication.Local:
                            string localPath = string.Empty;
                            if (additionalData != null && additionalData.Count > 0)
                            {
                                // If StorePath is absent, TryGetValue leaves localPath null. It
                                // stays empty only when additionalData itself is null or empty.
                                additionalData.TryGetValue(AdditionalDataKey.StorePath, out localPath);
                            }

                            par = new LforceProjectsFilesDownloadParameter(ip, localPath);
                            break;
                        // Any other communication value returns null after the transfer was
                        // created and options were set, but nothing was started.
                        default:
                            return null;
                    }

                    filesDownloadService.SetValuesToDownload(transfer5, appData, par);
                    break;

                case Lanrovel.Engineering.ApplicationData.Contracts.Model.ApplicationIndexes.OS_Firmware_9400:
                case Lanrovel.Engineering.ApplicationData.Contracts.Model.ApplicationIndexes.OS_LauncherApplication:
                    {
                        // Handles program binaries and launcher data. Depending on device support,
                        // a curve file is either sent alongside the binary or merged into it.
                        IProgramBinFileDownload service4 = SystemManager.GetService<IProgramBinFileDownload>();

                        if (service4 == null)
                        {
                            break;
                        }

                        IProgramBinFileDownloadTransfer transfer6 = service4.GetProgramBinFileDownloadTransfer(device);

                        if (transfer6 == null)
                        {
                            return null;
                        }

                        transfer = (ITransfer)transfer6;
                        service4.SetStartStopOptions(transfer6, false, false, startController, enableController);
                        string binFile = null;
                        string curveFile = null;

                        // For a firmware binary the curve file is optional and comes only from the
                        // Lc9File key.
                        if (appData.DataType.InternalIndex == Lanrovel.Engineering.ApplicationData.Contracts.Model.ApplicationIndexes.OS_Firmware_9400)
                        {
                            binFile = applicationFile;
                            string temp;
                            if (additionalData != null && additionalData.Count > 0 && additionalData.TryGetValue(AdditionalDataKey.Lc9File, out temp))
                            {
                                curveFile = temp;
                            }
                        }
                        else
                        {
                            // Launcher data is sent as a curve file, and this needs both curve
                            // data support and a second flash on the device.
                            curveFile = applicationFile;

                            if (!service4.HasCurveDataSupport(device) || !service4.HasSecondFlash(device))
                            {
                                logFile.WriteLogLineInternalInfo(LogidOpenBin, Lanrovel.ApplicationLoader.Resources.Texts.Info_0040);
                                return null;
                            }
                        }

                        // A device with curve support but no second flash cannot take the two
                        // files separately, so the curve data is merged into a temporary copy of
                        // the binary.
                        if ((!string.IsNullOrEmpty(binFile)) && (!string.IsNullOrEmpty(curveFile)) && service4.HasCurveDataSupport(device) && !service4.HasSecondFlash(device))
                        {
                            // TmpBinFile is set here, so every later GetTmpFile call returns this
                            // same path. An empty result from GetTmpFile aborts the download.
                            TmpBinFile = binFile = GetTmpFile();
                            
                            if (string.IsNullOrEmpty(TmpBinFile))
                            {
                                return null;
                            }

                            IApplicationDataFileBin dataBin = appData as IApplicationDataFileBin;

                            if (dataBin != null)
                            {
                                // The curve content is written into the temporary bin file by the
                                // application data object; curveFile still holds the source path
                                // at this point.
                                dataBin.AddApplicationDataToBin(curveFile, binFile);
                            }

                            // Cleared so that the service receives only the merged binary and no
                            // separate curve file.
                            curveFile = null;
                        }

                        service4.SetValuesToDownload(transfer6, binFile, curveFile);
                        break;
                    }

                case Lanrovel.Engineering.ApplicationData.Contracts.Model.ApplicationIndexes.OS_Firmware_Curve:
                    {
                        ICurveLC7FileDownload service5 = SystemManager.GetService<ICurveLC7FileDownload>();
                        // Unlike the other cases, a missing service skips the block and leaves
                        // transfer null.
                        if (service5 != null)
                        {
                            ICurveLC7FileDownloadTransfer transfer7 = service5.GetCurveLC7FileDownloadTransfer(device);
                            if (transfer7 == null)
                            {
                                return null;
                            }

                            transfer = transfer7;
                            service5.SetStartStopOptions(transfer7, false, false, startController, enableController);
                            service5.SetValuesToDownload(transfer7, applicationFile);
                        }

                        break;
                    }
            }

            // Reached with null when a service was missing or an unhandled InternalIndex fell
            // through the switch; nothing is started then.
            if (transfer == null)
            {
                return transfer;
            }

            // The data transfer manager is not null-checked, and each call creates a new process
            // that replaces TransferProcess before Start is called with the caller's handler.
            IDataTransferManager dataTransferService = SystemManager.GetService<IDataTransferManager>();
            TransferProcess = dataTransferService.CreateTransferProcess();
            dataTransferService.Add(TransferProcess, transfer);
            dataTransferService.Start(TransferProcess, messageHandler);

            return transfer;
        }

        /// <summary>
        /// Returns true once a save transfer has been registered and started, and false when the
        /// service reports that the device cannot save. The service itself is used without a null
        /// check.
        /// </summary>
        public bool SaveParameterSets(IDevice device, ITransferMessageHandler messageHandler)
{
    ISaveParameterSet service = SystemManager.GetService<ISaveParameterSet>();
    // Must be set before CanSaveParameterSet and GetSaveParameterSetTransfer, so that the OEM
    // choice applies to the transfer built for this device.
    service.IsDataToBeSavedInOEMUser = Helper.IsOEMDataSave;

    if (service.CanSaveParameterSet(device))
    {
        ISaveParameterSetTransfer saveParameterSetTransfer = service.GetSaveParameterSetTransfer(device);
        IDataTransferManager dataTransferService = SystemManager.GetService<IDataTransferManager>();
        
        TransferProcess = dataTransferService.CreateTransferProcess();
        dataTransferService.Add((ITransferProcess)TransferProcess, (ITransfer)saveParameterSetTransfer);
        dataTransferService.Start(this.TransferProcess, messageHandler);

        return true;
    }

    return false;
}

        /// <summary>
        /// Call after a DoDownload that took one of the ICompleteParameterSetDownload paths,
        /// because only those fill SafetyDataStore. Any other path, or no download at all, makes
        /// this return false.
        /// </summary>
        public bool LoadSafetyData(IDevice device)
{
    if (this.SafetyDataStore == null)
    {
        return false;
    }

    ICompleteParameterSetDownload service = SystemManager.GetService<ICompleteParameterSetDownload>();
    // Short-circuits to false when the complete-download service cannot be resolved.
    return service != null && service.LoadSafetyData(device, this.SafetyDataStore);
}

        /// <summary>
        /// Returns the parameter ids that DoDownload removes from the sets to download. With
        /// oldPdbStyle true it uses a fixed code list. Otherwise it uses the MotorParameters and
        /// PCCommunicationParameters groups from the device description and from each plugged
        /// module.
        /// </summary>
        private static ReadOnlyCollection<ParameterId> HandleMotorCommunicationParameters(IDevice device, MotorCommunicationParameterSelection parameterSectionMotorCommunnication, bool oldPdbStyle, OldStyleLogFile logFile)
{
    List<ParameterId> parameterIds = new List<ParameterId>();
    // None excludes nothing and returns before any description or module lookup.
    if (parameterSectionMotorCommunnication == MotorCommunicationParameterSelection.None)
    {
        return new ReadOnlyCollection<ParameterId>(parameterIds);
    }

    ILxdDescriptionManager lxdDescriptionManager = SystemManager.GetService<ILxdDescriptionManager>();
    LXDDevice lxd = lxdDescriptionManager.GetLxd(device);
    IDeviceModuleManager deviceModuleManager = SystemManager.GetService<IDeviceModuleManager>();
    ReadOnlyCollection<ISlot> slots = deviceModuleManager.GetSlots(device);
    List<LXDDeviceModuleBase> moduleLxds = new List<LXDDeviceModuleBase>();

    // Only modules whose description has a parameter group list contribute. Empty slots and
    // modules without groups are skipped.
    foreach (ISlot slot in slots)
    {
        IDeviceModule deviceModule = deviceModuleManager.GetDeviceModule(slot);

        if (deviceModule != null)
        {
            LXDDeviceModuleBase moduleLxd = lxdDescriptionManager.GetLxd(deviceModule);

            if (moduleLxd.ParameterGroupList != null)
            {
                moduleLxds.Add(moduleLxd);
            }
        }
    }

    // Outside the fixed-list style, a device and modules without any group lists give an empty
    // exclusion list.
    if (!oldPdbStyle && lxd.ParameterGroupList == null && moduleLxds.Count == 0)
    {
        return new ReadOnlyCollection<ParameterId>(parameterIds);
    }

    List<LXDCodeRef> communicationCodes = new List<LXDCodeRef>();
    List<LXDCodeRef> motorCodes = new List<LXDCodeRef>();
    // Groups are collected from the device first and then from each module. The same code can
    // appear twice, which does not matter for the Contains checks in DoDownload.
    if (!oldPdbStyle)
    {
        if (lxd.ParameterGroupList != null)
        {
            LXDParameterGroup motorGroup = lxd.ParameterGroupList.GetParameterGroup("MotorParameters");
            LXDParameterGroup communicationGroup = lxd.ParameterGroupList.GetParameterGroup("PCCommunicationParameters");

            if (motorGroup != null && motorGroup.Codes.Count > 0)
            {
                motorCodes.AddRange(motorGroup.Codes);
            }

            if (communicationGroup != null && communicationGroup.Codes.Count > 0)
            {
                communicationCodes.AddRange(communicationGroup.Codes);
            }
        }

        foreach (LXDDeviceModuleBase moduleLxd in moduleLxds)
        {
            LXDParameterGroup moduleMotorGroup = moduleLxd.ParameterGroupList.GetParameterGroup("MotorParameters");
            if (moduleMotorGroup != null && moduleMotorGroup.Codes.Count > 0)
            {
                motorCodes.AddRange(moduleMotorGroup.Codes);
            }

            LXDParameterGroup moduleCommunicationGroup = moduleLxd.ParameterGroupList.GetParameterGroup("PCCommunicationParameters");
            if (moduleCommunicationGroup != null && moduleCommunicationGroup.Codes.Count > 0)
            {
                communicationCodes.AddRange(moduleCommunicationGroup.Codes);
            }
        }
    }

    // A selection value outside the named members matches no case and returns an empty list.
    switch (parameterSectionMotorCommunnication)
    {
        case MotorCommunicationParameterSelection.WithoutMotorCommunication:
            // Fixed style: excludes CodeId 9, 58 and 125. Group style: excludes all communication
            // codes and all motor codes.
            if (oldPdbStyle)
            {
                logFile.WriteLogLineInternalInfo(LogidParametertransfer, "Duplicate device");
                parameterIds.Add(new CodeId(9));
                parameterIds.Add(new CodeId(58));
                parameterIds.Add(new CodeId(125));
            }
            else
            {
                logFile.WriteLogLineInternalInfo(LogidParametertransfer, Lanrovel.ApplicationLoader.Resources.Texts.MotorAndCommunicationParametersNotLoaded);

                foreach (LXDCodeRef code in communicationCodes)
                {
                    parameterIds.Add(new CodeId(code.Number, code.SubCode));
                }

                foreach (LXDCodeRef code in motorCodes)
                {
                    parameterIds.Add(new CodeId(code.Number, code.SubCode));
                }
            }
            break;
        // Fixed style: excludes 9 and 125, so 58 stays. Group style: excludes only the
        // communication group codes.
        case MotorCommunicationParameterSelection.WithoutCommunication:
            if (oldPdbStyle)
            {
                logFile.WriteLogLineInternalInfo(LogidParametertransfer, "Duplicate device (without communication)");
                parameterIds.Add(new CodeId(9));
                parameterIds.Add(new CodeId(125));
            }
            else
            {
                logFile.WriteLogLineInternalInfo(LogidParametertransfer, Lanrovel.ApplicationLoader.Resources.Texts.CommunicationParametersNotLoaded);

                foreach (LXDCodeRef code in communicationCodes)
                {
                    parameterIds.Add(new CodeId(code.Number, code.SubCode));
                }
            }
            break;
        // Fixed style: excludes only 58. Group style: excludes only the motor group codes.
        case MotorCommunicationParameterSelection.WithoutMotor:
            if (oldPdbStyle)
            {
                logFile.WriteLogLineInternalInfo(LogidParametertransfer, "Duplicate device (without motor)");
                parameterIds.Add(new CodeId(58));
            }
            else
            {
                logFile.WriteLogLineInternalInfo(LogidParametertransfer, Lanrovel.ApplicationLoader.Resources.Texts.MotorParametersNotLoaded);

                foreach (LXDCodeRef code in motorCodes)
                {
                    parameterIds.Add(new CodeId(code.Number, code.SubCode));
                }
            }
            break;
    }

    return new ReadOnlyCollection<ParameterId>(parameterIds);
}

        /// <summary>
        /// True when the encoded type has "93" at positions 0-1, "91" at positions 2-3 and "I" at
        /// position 4, all compared case-insensitively. For example "9391i..." matches. A null
        /// description gives false.
        /// </summary>
        public static bool IsDrivePlc(IDevice device)
{
    LXDDevice lxd = SystemManager.GetService<ILxdDescriptionManager>().GetLxd(device);
    if (lxd == null)
    {
        return false;
    }

    // A null encoded type becomes empty, so the Substring calls throw ArgumentOutOfRangeException,
    // which is caught below and gives false.
    string encodedType = lxd.Identity.LanrovelSoftwareIdentification.EncodedType ?? string.Empty;

    try
    {
        // Strings shorter than five characters make Substring throw, which lands in the catch and
        // gives false.
        if (string.Compare(encodedType.Substring(0, 2), "93", StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(encodedType.Substring(4, 1), "I", StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(encodedType.Substring(2, 2), "91", StringComparison.OrdinalIgnoreCase) == 0)
        {
            return true;
        }
    }
    catch (ArgumentOutOfRangeException)
    {
        return false;
    }

    return false;
}

        /// <summary>
        /// Used by DoDownload to tolerate a failed controller inhibit request. It checks whether
        /// the encoded type starts with IOFW67 or IOFW68.
        /// </summary>
        private static bool IsISeriesMotec(IDevice device)
{
    LXDDevice lxd = SystemManager.GetService<ILxdDescriptionManager>()?.GetLxd(device);

    if (lxd == null || lxd.Identity?.LanrovelSoftwareIdentification.EncodedType == null)
    {
        return false;
    }

    // These StartsWith calls use the default string comparison, unlike the ordinal,
    // case-insensitive check in DoDownload.
    return lxd.Identity.LanrovelSoftwareIdentification.EncodedType.StartsWith("IOFW67") || lxd.Identity.LanrovelSoftwareIdentification.EncodedType.StartsWith("IOFW68");
}

        /// <summary>
        /// True only when the device description's DeviceFamily equals "IPC", ignoring case. A null
        /// family compares as unequal and gives false.
        /// </summary>
        public static bool IsIpc(IDevice device)
{
    LXDDevice lxd = SystemManager.GetService<ILxdDescriptionManager>().GetLxd(device);

    if (lxd == null)
    {
        return false;
    }

    string df = lxd.Identity.DeviceFamily;

    try
    {
        if (string.Compare(df, "IPC", StringComparison.OrdinalIgnoreCase) == 0)
        {
            return true;
        }
    }
    catch (ArgumentOutOfRangeException)
    {
        return false;
    }

    return false;
}

        /// <summary>
        /// Builds the package text for a device description with the same rules as the module
        /// entries below.
        /// </summary>
        public static string GetDevicePackageInfo(IDeviceDescription deviceDescription)
{
    return Helper.GetPackageName(deviceDescription);
}

        /// <summary>
        /// Returns one line per plugged module in the form "slot:\tmodule (package)". The slot part
        /// is left out when the module has no slot, and the package part when it has no
        /// description. Null modules are skipped.
        /// </summary>
        public static ReadOnlyCollection<string> GetModulePackageInfo(IDevice device)
{
    List<string> packageInfos = new List<string>();
    IDeviceModuleManager deviceModuleManager = SystemManager.GetService<IDeviceModuleManager>();
    IDescriptionManager descriptionManager = SystemManager.GetService<IDescriptionManager>();
    IEnumerable<IDeviceModule> deviceModules = deviceModuleManager.GetDeviceModules(device);
    foreach (IDeviceModule deviceModule in deviceModules)
    {
        string text = string.Empty;

        if (deviceModule != null)
        {
            ISlot slot = deviceModuleManager.GetSlot(deviceModule);

            if (slot != null)
            {
                text = slot.DisplayName;
                // The tab separates slot name and module name, so the lines can be aligned when
                // shown.
                text += ":\t";
            }

            text += deviceModule.DisplayName;
            IDeviceModuleDescription description = descriptionManager.GetDescription(deviceModule);

            if (description != null)
            {
                text += " (";
                text += Helper.GetPackageName(description);
                text += ")";
            }

            packageInfos.Add(text);
        }
    }

    return new ReadOnlyCollection<string>(packageInfos);
}

        /// <summary>
        /// Falls back step by step: an empty string for no description, the description name when
        /// there is no LDP or manifest, and otherwise the package name followed by its version in
        /// parentheses.
        /// </summary>
        private static string GetPackageName(IDescription description)
        {
            if (description == null)
            {
                return "";
            }

    LDP ldp = SystemManager.GetService<ILxdDescriptionManager>().GetLdp(description);

    if (ldp == null)
    {
        return description.Name;
    }

    // The manifest is read from the package file that the LDP refers to; both services are used
    // without null checks.
    Lanrovel.Engineering.Lpk.Manifest.PackageManifest package = SystemManager.GetService<IModuleRepositoryAccess>().GetPackageManifest(new FileInfo(ldp.PackageFilePath));

    if (package == null)
    {
        return description.Name;
    }

    return string.Format(CultureInfo.InvariantCulture, "{0} ({1})", package.PackageName.Text, package.Version);
}

        /// <summary>
        /// True only when a transfer extension strategy exists for the device and it asks for the
        /// Profinet name check.
        /// </summary>
        public bool CheckForProfinetWarning(Lanrovel.Model.Device.IDevice device)
{
    Lanrovel.Engineering.LforceFilesTransfer.Contracts.FunctionExtensions.IApplicationFilesTransferExtension strategy = SystemManager.FunctionStrategyManager.GetFunctionStrategy<Lanrovel.Engineering.LforceFilesTransfer.Contracts.FunctionExtensions.IApplicationFilesTransferExtension>(device);

    if (strategy == null)
    {
        return false;
    }

    return strategy.ProfinetNameCheckRequired;
}

        /// <summary>
        /// Turns a key such as "TextForProgress_12" into the resource "TextForProgress_0012". An
        /// empty Text means the message was not a known progress key.
        /// </summary>
        public static NotifyProgressTextResult GetNotifyProgressTextFromResource(string message)
{
    NotifyProgressTextResult result = new NotifyProgressTextResult { Text = string.Empty };

    if (string.IsNullOrEmpty(message))
    {
        return result;
    }

    // Empty entries are dropped, so "TextForProgress__12" splits the same way as
    // "TextForProgress_12".
    string[] splitMessage = message.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);

    if (splitMessage.Length < 2)
    {
        return result;
    }

    // The prefix is compared without case, but the resource name below is built from the prefix
    // exactly as it appears in the message.
    if (string.Compare(splitMessage[0], "TextForProgress", StringComparison.OrdinalIgnoreCase) != 0)
    {
        return result;
    }

    uint id;

    if (!uint.TryParse(splitMessage[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
    {
        return result;
    }

    // Ids above 1000 mark debug-only progress texts; the resource is still looked up and returned.
    if (id > 1000)
    {
        result.Debug = true;
    }

    // The D04 format pads the id to four digits: 7 becomes 0007 and 12345 stays 12345. So
    // "TextForProgress_007" and "TextForProgress_7" both find the same resource.
    string name = $"{splitMessage[0]}_{id:D04}";
    string text = Lanrovel.ApplicationLoader.Resources.Texts.ResourceManager.GetString(name, CultureInfo.InvariantCulture);

    if (string.IsNullOrEmpty(text))
    {
        return result;
    }

    if (splitMessage.Length >= 3)
    {
        // Everything after the id and its separator goes into {0}, underscores included.
        // Example: "TextForProgress_12_a_b" inserts "a_b". The split point is taken from the
        // incoming message, so it does not depend on how many digits the id was written with.
        int idEnd = message.IndexOf(splitMessage[1], message.IndexOf(splitMessage[0], StringComparison.Ordinal) + splitMessage[0].Length, StringComparison.Ordinal) + splitMessage[1].Length;
        // The insert starts at the first occurrence of the third token after the id. With
        // "TextForProgress_7__x_y" the split is ["TextForProgress","7","x","y"] and "x_y" is
        // inserted. The repeated separator before it is skipped.
        result.Text = string.Format(CultureInfo.InvariantCulture, text, message.Substring(message.IndexOf(splitMessage[2], idEnd, StringComparison.Ordinal)));
        return result;
    }

    result.Text = text;

    return result;
}

        /// <summary>
        /// Maps "TextForErrorObject_&lt;id&gt;[_arg]" to a resource text. Any string that is not
        /// such a key comes back unchanged in Text.
        /// </summary>
        public static NotifyProgressTextResult GetErrorObjectTextFromResource(string errorString)
{
    NotifyProgressTextResult result = new NotifyProgressTextResult { Text = string.Empty };

    if (string.IsNullOrEmpty(errorString))
    {
        return result;
    }

    // Set before parsing, so every early return below passes the original error string through.
    result.Text = errorString;
    string[] splitMessage = errorString.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);

    if (splitMessage.Length < 2)
    {
        return result;
    }

    if (string.Compare(splitMessage[0], "TextForErrorObject", StringComparison.OrdinalIgnoreCase) != 0)
    {
        return result;
    }

    uint id;

    if (!uint.TryParse(splitMessage[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
    {
        return result;
    }

    if (id > 1000)
    {
        result.Debug = true;
    }

    string text = Lanrovel.ApplicationLoader.Resources.Texts.ResourceManager.GetString($"{splitMessage[0]}_{id:D04}", CultureInfo.InvariantCulture);

    if (string.IsNullOrEmpty(text))
    {
        return result;
    }

    if (splitMessage.Length >= 3)
    {
        // Only the third token is inserted, unlike the progress variant.
        // "TextForErrorObject_3_a_b" inserts "a", and "b" is dropped.
        result.Text = string.Format(CultureInfo.InvariantCulture, text, splitMessage[2]);
        return result;
    }

    result.Text = text;

    return result;
}
    }
}
