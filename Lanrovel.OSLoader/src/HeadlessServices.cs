/*
 * Checks a connected device against a firmware before download and returns a ReturnCode as int.
 * For iX00 firmware of the Corial or MisOnly subtype, it first reads the device's hardware
 * platform and rejects devices whose platform is not in the firmware's list. It then reads the
 * firmware's info code sequence, matches each result back to its tag, and runs a consistency check
 * and a memory check on those values. The tagged values come back through onlineValueCache, and
 * the raw read result through evalCodeSeqResult.
 */
using System.Collections.Generic;
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Services;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.OSLoader.Properties;
using Resources = Lanrovel.OSLoader.Properties.Resources;

namespace Lanrovel.OSLoader
{
    // this class holds functions used by both headless services and nomal gui services (or even special versions of them)
    internal class HeadlessServices
    {
        public static int InfoCodeCheck(IFirmwareProvider provider, IFirmware firmware, string communicationType, string connectionId, ReadOnlyCollection<string> channelNames, Credentials credentials, out EvalCodeSequencesResult evalCodeSeqResult, out Dictionary<CodeDescriptionTag, object> onlineValueCache)
        {
            // Both out values are set first, so the returns before the info read hand back an
            // empty cache and an empty result.
            onlineValueCache = new Dictionary<CodeDescriptionTag, object>();
            evalCodeSeqResult = new EvalCodeSequencesResult();
            ReadOnlyCollection<IRawCodeDescription> infoCodeSequence = provider.GetInfoCodeSequence(firmware, communicationType);

            IFirmwareiX00 firmwareIx00 = firmware as IFirmwareiX00;

            if (firmwareIx00 != null && (firmwareIx00.SubType == IxSubType.Corial || firmwareIx00.SubType == IxSubType.MisOnly))
            {
                ReadOnlyCollection<IRawCodeDescription> hardPlatSeq = provider.GetHardwarePlatformSequence(firmwareIx00);

                if (hardPlatSeq != null)
                {
                    EvalCodeSequencesResult hardPlatformResult = CommunicationHelper.EvalCodeSequence(channelNames, connectionId, hardPlatSeq, FirmwareLoaderStartUp.LogFile, credentials);
                    string hardwarePlatform;
                    // The platform is the first read value when the read succeeded; if it gave no
                    // results or the first one has an error, platform "1" is assumed.
                    if (hardPlatformResult != null
                        && hardPlatformResult.ReadResults.Count != 0
                        && !hardPlatformResult.ReadResults.FirstOrDefault().HasError)
                    {
                        hardwarePlatform = hardPlatformResult.ReadResults.FirstOrDefault()?.ResultObject.ToString();
                    }
                    else
                    {
                        hardwarePlatform = "1";
                    }
                    // HwPlatform is a comma-separated list; with "1,3" a device reporting 3
                    // passes, while one reporting 2 writes two log lines and returns FtUnknown.
                    if (!firmwareIx00.HwPlatform.Split(',').ToList().Contains(hardwarePlatform))
                    {
                        FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError((int)ReturnCode.NoError, Resources.ConnectDeviceControl_NotUsableDevices, (int)ReturnCode.NoError);
                        FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError((int)ReturnCode.NoError, Resources.ConnectDeviceControl_NotMatchingHardwarePlatform, (int)ReturnCode.NoError);
                        return (int)ReturnCode.FtUnknown;
                    }
                }
            }

            if (infoCodeSequence != null)
            {
                // Maps the combined code/subcode key of each tagged entry to its tag, so read
                // results, which only carry an ID, can be matched back; NoTag entries are left
                // out, and two entries with the same code and subcode make Add throw.
                Dictionary<int, CodeDescriptionTag> codeSeqTagDicForPostListInfoCodes = new Dictionary<int, CodeDescriptionTag>();

                foreach (IRawCodeDescription rawCodeDescription in infoCodeSequence)
                {
                    if (rawCodeDescription.CodeDescriptionTag != CodeDescriptionTag.NoTag)
                    {
                        codeSeqTagDicForPostListInfoCodes.Add(CommunicationHelper.GetDictionaryKey(rawCodeDescription.Code, rawCodeDescription.SubCode), rawCodeDescription.CodeDescriptionTag);
                    }
                }

                // Replaces the empty result created at the start with the actual read result.
                evalCodeSeqResult = CommunicationHelper.EvalCodeSequence(channelNames, connectionId, infoCodeSequence, FirmwareLoaderStartUp.LogFile, credentials);

                if ((evalCodeSeqResult != null) && evalCodeSeqResult.Connected && evalCodeSeqResult.ReadResults.Any())
                {
                    Dictionary<CodeDescriptionTag, IResult<IItemDefinition, object>> infoCodeResultDic = new Dictionary<CodeDescriptionTag, IResult<IItemDefinition, object>>();

                    foreach (IResult<IItemDefinition, object> item in evalCodeSeqResult.ReadResults) // put results into codedictionary
                    {
                        if (!item.HasError)
                        {
                            // Code and subcode are rebuilt from the item ID, the code using
                            // IndexAsId from the result, and combined with the same key function
                            // as above so the lookup lines up.
                            int code = CommunicationHelper.Id2Code(item.ContextObject.Id, evalCodeSeqResult.IndexAsId);
                            int subcode = CommunicationHelper.Id2SubCode(item.ContextObject.Id);
                            int keyForDic = CommunicationHelper.GetDictionaryKey(code, subcode);

                            CodeDescriptionTag cdt;
                            if (codeSeqTagDicForPostListInfoCodes.TryGetValue(keyForDic, out cdt))
                            {
                                // Results whose key has no tag are dropped; the same tag arriving
                                // twice would make Add throw.
                                infoCodeResultDic.Add(cdt, item);
                                if (!item.HasError)
                                {
                                    onlineValueCache.Add(cdt, item.ResultObject);
                                }
                            }
                        }
                    }

                    // A mismatch between the firmware and the values read from the device aborts
                    // with GeneralReplaceFailed.
                    if (!CommunicationHelper.MinimalConsistentCheck(firmware, infoCodeResultDic, communicationType, null).IsConsistent)
                    {
                        FirmwareLoaderStartUp.LogFile.WriteLogLineInternalError(7, Resources.ConnectionControl_DeviceMismatch, (int) ReturnCode.GeneralReplaceFailed);
                        return (int) ReturnCode.GeneralReplaceFailed;
                    }

                    // Missing memory is only logged as info and does not change the return code.
                    if (!CommunicationHelper.CheckMemoryAvailable(infoCodeResultDic))
                    {
                        FirmwareLoaderStartUp.LogFile?.WriteLogLineInternalInfo((int)ReturnCode.NoError, Resources.ConnectDeviceControl_BackgroundWorkerConnectUsbRunWorkerCompleted_SD_Card_not_available_, (int)ReturnCode.NoError, string.Empty);
                    }
                }
                else
                {
                    // A failed connection or an empty read gives a connection-lost code chosen by
                    // communication type; any type not listed here falls through to
                    // UsbConnectionLost.
                    switch (communicationType)
                    {
                        case "FTP": return (int)ReturnCode.FtpConnectionLost;
                        case "OPCUA": return (int)ReturnCode.OpcUaConnectionLost;
                        case "SFTP": return (int)ReturnCode.SftpConnectionLost;
                        case "SoltanoEthernet": return (int)ReturnCode.SoltanoEthernetConnectionLost;
                    }

                    // default to USB error..
                    return (int)ReturnCode.UsbConnectionLost;
                }
            }

            // Also reached when the firmware has no info code sequence; then no device values are
            // read and both outputs stay empty.
            return (int)ReturnCode.NoError;
        }
    }
}
