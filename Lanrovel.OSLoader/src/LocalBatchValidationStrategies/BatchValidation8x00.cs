/*
 * Parses batch-validation command lines for two device families. Each RunValidation call splits
 * the arguments with BatchValidationCommon.CommandLineRaw and copies the shared
 * NonDefaultArguments. It then reads positional values from index 2 on into public properties,
 * which the caller reads afterward. Both classes return 0 on success, 2 for too few or malformed
 * values, and 3 when a serial-adapter comm partner is not an unsigned number; a list of exactly
 * three entries goes to BatchValidationCommon.HandleSpecialComands instead. BatchValidation8400
 * picks FTP or DiagnosisAdapter from the comm partner and takes up to three extra integers, while
 * BatchValidation9400 always uses DiagnosisAdapter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Strategies;


namespace Lanrovel.OSLoader.LocalBatchValidationStrategies
{
    #region 8400
    // ***********************************************************************
    // *** Parser for command line arguments of OSLoaderBatchValidation.cs ***
    // ***     use this class as template for new device classes          ***
    // ***********************************************************************
    public class BatchValidation8400 : ICommandLineParser
    {
        /// <summary>
        /// Always null; FTP login data for this device goes through FtpUser and FtpPassword
        /// instead.
        /// </summary>
        public Credentials Credentials
        {
            get { return null; }
        }

        /// <summary>
        /// Option Validation
        /// </summary>
        /// <param name="args">command line args[]</param>
        /// <returns>0 on success, otherwise an error code</returns>
        public int RunValidation(string[] args)
        {
            // A null argument array gets the same code 2 as a list with too few entries.
            if (args == null) return 2;

            // The raw list is read by position below; the loop starts at 2, so indexes 0 and 1 are
            // never read here.
            var parseParams = BatchValidationCommon.CommandLineRaw(args);
            // NonDefaultArguments is copied on every call, even when the method later returns an
            // error code.
            NonDefaultArguments = BatchValidationCommon.NonDefaultArguments;

            // at least "validate" and 9400 type and comm partner
            // @ validate
            if (parseParams.Count < 3)
                return 2;

            // at least "validate", device type und comm partner
            // @ validate
            if (parseParams.Count == 3)
            {
                // With exactly three entries, the result of HandleSpecialComands is returned
                // unchanged and none of the properties below are assigned.
                return BatchValidationCommon.HandleSpecialComands(parseParams);
            }

            // Only ResultFile and CommunicationType are reset here. Other properties keep values
            // from an earlier call when the new list is shorter; for example, LogFile stays set if
            // index 6 is missing.
            ResultFile = null;
            CommunicationType = string.Empty;

            // The integer list is created only when index 7 exists, so on a first call with 7 or
            // fewer entries AdditionalIntData returns null.
            if(parseParams.Count > 7)
            {
                additionalIntData = new List<int>();
            }

            // Each index from 2 up is handled by position. Indexes above 9 have no case and are
            // ignored, so even a 12-entry list adds at most three extra integers.
            for (var par = 2; par < parseParams.Count; par++)
            {
                switch (par)
                {
                    // @ device type
                    case 2: LfwFile = parseParams[2]; break;

                    // @ comm partner
                    case 3:
                        // An empty comm partner returns 2 before CommunicationType is set, leaving
                        // it as the empty string.
                        CommunicationDefine = parseParams[3];
                        if (string.IsNullOrEmpty(CommunicationDefine))
                            return 2;
                        // An IP-formatted partner selects FTP, and indexes 4 and 5 then become
                        // user and password. Anything else selects DiagnosisAdapter, where the
                        // same indexes are baud rates.
                        CommunicationType = BatchValidationCommon.IsValidIp(CommunicationDefine) ? "FTP" : "DiagnosisAdapter";
                        break;

                    // @ FTP/ DiagnosisAdapter
                    case 4:
                        switch (CommunicationType)
                        {
                            case "FTP":
                                try
                                {
                                    FtpUser = parseParams[4];
                                    if (string.IsNullOrEmpty(FtpUser))
                                        return 2;
                                }
                                catch (FormatException) { return 2; }
                                break;
                            case "DiagnosisAdapter":
                                // Parsed with InvariantCulture; text such as 'fast' raises
                                // FormatException and gives code 2.
                                try { BaudRateBootstrap = Convert.ToInt32(parseParams[4], CultureInfo.InvariantCulture); }
                                catch (FormatException) { return 2; }
                                break;
                            default:
                                return 2;
                        }
                        break;

                    // @ FTP/ DiagnosisAdapter
                    case 5:
                        switch (CommunicationType)
                        {
                            case "FTP":
                                try
                                {
                                    FtpPassword = parseParams[5];
                                    if (string.IsNullOrEmpty(FtpPassword))
                                        return 2;
                                }
                                catch (FormatException) { return 2; }
                                break;
                            case "DiagnosisAdapter":
                                try { BaudRateTransfer = Convert.ToInt32(parseParams[5], CultureInfo.InvariantCulture); }
                                catch (FormatException) { return 2; }
                                break;
                            default:
                                return 2;
                        }
                        break;

                    // The log file path is stored as given, with no check.
                    case 6: LogFile = parseParams[6]; break;

                    case 7:
                        // Indexes 7 to 9 are appended in order, so AdditionalIntData[0] holds the
                        // value from index 7, and a 9-entry list yields two values.
                        try { additionalIntData.Add(Convert.ToInt32(parseParams[7], CultureInfo.InvariantCulture)); }
                        catch (FormatException) { return 2; }
                        break;

                    case 8:
                        try { additionalIntData.Add(Convert.ToInt32(parseParams[8], CultureInfo.InvariantCulture)); }
                        catch (FormatException) { return 2; }
                        break;

                    case 9:
                        try { additionalIntData.Add(Convert.ToInt32(parseParams[9], CultureInfo.InvariantCulture)); }
                        catch (FormatException) { return 2; }
                        break;

                }
            }

            uint uintOutput;
            // Only the DiagnosisAdapter path needs the comm partner to parse as a uint. For
            // example, '3' passes, while '-3' or 'x3' returns 3 after the other properties were
            // already assigned.
            if (CommunicationType == "DiagnosisAdapter" && !uint.TryParse(CommunicationDefine, out uintOutput)) return 3;

            return 0; // success
        }

        public string CommunicationType { get; private set; }

        public string LfwFile { get; set; }

        public string CommunicationDefine { get; set; }

        public int BaudRateBootstrap { get; set; }

        public int BaudRateTransfer { get; set; }

        public string FtpUser { get; set; }

        public string FtpPassword { get; set; }

        public string LogFile { get; set; }

        public string ResultFile { get; set; }

        public IDictionary<string, bool> NonDefaultArguments { get; set; }

        /// <summary>
        /// Fixed at -1 for this device type; RunValidation never changes it.
        /// </summary>
        public int ResetTimeout => -1; // not used

        List<int> additionalIntData;
        /// <summary>
        /// Optional list of integer parameters
        /// </summary>
        public ReadOnlyCollection<int> AdditionalIntData
        {
            // Each read wraps the current list in a new read-only view. Callers cannot add items
            // through it, but they do see later changes to the underlying list.
            get
            {
                if (additionalIntData != null)
                {
                    return new ReadOnlyCollection<int>(additionalIntData);
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// Optional list of string parameters
        /// </summary>
        public ReadOnlyCollection<string> AdditionalStringData => null; // not used
    }
    #endregion

    #region 9400
    // ***********************************************************************
    // *** Parser for command line arguments of OSLoaderBatchValidation.cs ***
    // ***********************************************************************
    public class BatchValidation9400 : ICommandLineParser
    {
        /// <summary>
        /// Always null, as in BatchValidation8400.
        /// </summary>
        public Credentials Credentials
        {
            get { return null; }
        }

        /// <summary>
        /// Option Validation
        /// </summary>
        /// <param name="args">command line args[]</param>
        /// <returns>0 on success, otherwise an error code</returns>
        public int RunValidation(string[] args)
        {
            // Null input gives code 2, the same as too few entries.
            if (args == null) return 2;

            var parseParams = BatchValidationCommon.CommandLineRaw(args);
            NonDefaultArguments = BatchValidationCommon.NonDefaultArguments;

            // at least "validate", device type and comm partner
            if (parseParams.Count < 3)
                return 2;

            // Exactly three entries go to HandleSpecialComands, and its code is returned directly.
            if (parseParams.Count == 3)
            {
                return BatchValidationCommon.HandleSpecialComands(parseParams);
            }

            // Only ResultFile is reset. CommunicationType is fixed, and properties at absent
            // indexes keep their earlier values.
            ResultFile = null;

            // Indexes above 6 have no case and are skipped, so this device takes no extra
            // integers.
            for (var par = 2; par < parseParams.Count; par++)
            {
                switch (par)
                {
                    // @ device type
                    case 2: LfwFile = parseParams[2]; break;

                    // @ comm partner
                    case 3:
                        CommunicationDefine = parseParams[3];
                        if (string.IsNullOrEmpty(CommunicationDefine))
                            return 2;
                        break;

                    case 4:
                        // Baud rates are parsed with InvariantCulture; non-numeric text gives 2.
                        try { BaudRateBootstrap = Convert.ToInt32(parseParams[4], CultureInfo.InvariantCulture); }
                        catch (FormatException) { return 2; }
                        break;

                    case 5:
                        try { BaudRateTransfer = Convert.ToInt32(parseParams[5], CultureInfo.InvariantCulture); }
                        catch (FormatException) { return 2; }
                        break;

                    case 6: LogFile = parseParams[6]; break;
                }
            }

            uint uintOutput;
            // CommunicationType is always DiagnosisAdapter here, so every successful parse
            // requires the comm partner to be an unsigned number; otherwise 3 is returned.
            if (!uint.TryParse(CommunicationDefine, out uintOutput)) return 3;

            return 0; // success
        }

        /// <summary>
        /// Fixed value; this device has no FTP path, so RunValidation never sets FtpUser or
        /// FtpPassword.
        /// </summary>
        public string CommunicationType => "DiagnosisAdapter";

        public string LfwFile { get; set; }

        public string CommunicationDefine { get; set; }

        public int BaudRateBootstrap { get; set; }

        public int BaudRateTransfer { get; set; }

        public string FtpUser { get; set; }

        public string FtpPassword { get; set; }

        public string LogFile { get; set; }

        public string ResultFile { get; set; }

        public IDictionary<string, bool> NonDefaultArguments { get; set; }

        public int ResetTimeout => -1; // not used

        /// <summary>
        /// Optional list of integer parameters
        /// </summary>
        public ReadOnlyCollection<int> AdditionalIntData => null; // not used

        /// <summary>
        /// Optional list of string parameters
        /// </summary>
        public ReadOnlyCollection<string> AdditionalStringData => null; // not used
    }
    #endregion
}
