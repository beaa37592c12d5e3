/*
 * Appends timestamped, pipe-separated lines to a text log file, resolving message texts through
 * FirmwareLoaderTextHandler. A constructor or OpenLogFile sets LogFilePath. Every write goes
 * through the private WriteLogLine(string), which opens, appends and closes the file for each line
 * and does nothing while the path is empty. With the path-based constructor, an existing file is
 * appended to and is rotated by renaming or deleting once it exceeds the size limit; the
 * parameterless constructor configures overwriting instead. Lines carry a hex class id, a padded
 * quality label, a local timestamp, the text and a message id, and WriteSummary can also return
 * the same report as tab-separated text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Firmware.Contracts.Model;

namespace Lanrovel.OSLoader
{
    public class OldStyleLogFile
    {
        /// <summary>
        /// File name joined to the folder passed to the path-based constructor.
        /// </summary>
        private const string Osloaderlog = "FirmwareLoader.log";
        /// <summary>
        /// Example: class id 26, INFO, text "done" and id 0 give "001Ah| INFO      |
        /// &lt;timestamp&gt;| done| 0"; X4 pads the class id to four hex digits.
        /// </summary>
        private const string HeaderFormatted = "{0:X4}h| {1}| {2}| {3}| {4}";
        /// <summary>
        /// Day.month.year hours:minutes:seconds, zero-padded, which is 19 characters for a
        /// four-digit year.
        /// </summary>
        private const string TimestampFormatted = "{0:D2}.{1:D2}.{2:D4} {3:D2}:{4:D2}:{5:D2}";
        /// <summary>
        /// Same fields joined by underscores for rotated file names, which may not contain colons
        /// on Windows.
        /// </summary>
        private const string TimestampFormat = "{0:D2}_{1:D2}_{2:D4}_{3:D2}_{4:D2}_{5:D2}";
        private const char Separatorchar = '+';
        private const int KiloByteMultiplicator = 1024;
        /// <summary>
        /// Quality codes matched against the messageQuality arguments and
        /// IMessageHandler.MessageQuality.
        /// </summary>
        private const int QualityWarning = 2;
        private const int QualityError = 4;
        private const int QualityDebug = 8;
        private const int QualityInfo = 16;
        private const int QualityInternalError = 32784;
        private readonly ITracing _tracing;
        private readonly bool _overwrite;
        /// <summary>
        /// Size limit in kilobytes, compared with the file length after multiplying by 1024.
        /// </summary>
        private readonly int _maxFileSize;
        private readonly bool _keepLogs;

        public string LogFilePath { get; internal set; }
        public bool DebugMessages { get; set; }

        [ExcludeFromCodeCoverage]
        public OldStyleLogFile()
        {
            // Leaves logging off until OpenLogFile is called; with overwrite on, that call always
            // recreates the file, so the size limit and keep flag are never consulted.
            LogFilePath = string.Empty;
            _tracing = SystemManager.GetTracing(this);
            _overwrite = true;
            _maxFileSize = 500;
            _keepLogs = false;
        }

        [ExcludeFromCodeCoverage]
        public OldStyleLogFile(string logPath, int singleFileSize, bool keepFullLogs)
        {
            LogFilePath = string.Empty;
            _tracing = SystemManager.GetTracing(this);
            var filenameWithPath = Path.Combine(logPath, Osloaderlog);

            // If the folder cannot be created, the constructor returns early with LogFilePath
            // empty, so every later write is silently skipped.
            if (!Directory.Exists(logPath))
            {
                _tracing.Info("Log folder needs to be created!");
                try
                {
                    Directory.CreateDirectory(logPath);
                }
                catch (Exception exception)
                {
                    _tracing.Exception(exception);
                    return;
                }
            }

            // singleFileSize is in kilobytes; keepFullLogs chooses renaming over deleting once
            // that size is exceeded.
            _overwrite = false;
            _maxFileSize = singleFileSize;
            _keepLogs = keepFullLogs;
            // The open result is ignored; a failure leaves LogFilePath empty.
            OpenLogFile(filenameWithPath);
        }

        [ExcludeFromCodeCoverage]
        public bool OpenLogFile(string logFileWithPath)
        {
            _tracing.EnterMethod(logFileWithPath);
            // Set before the try so Separator below can append to this path; it is cleared again
            // if any file operation throws.
            LogFilePath = logFileWithPath;

            try
            {
                if (File.Exists(logFileWithPath) && !_overwrite)
                {
                    var fi1 = new FileInfo(logFileWithPath);
                    // Rotates only when the file is strictly larger than the limit; for example, a
                    // 500 KB limit means more than 512000 bytes.
                    if (fi1.Length > _maxFileSize * KiloByteMultiplicator)
                    {
                        if (_keepLogs)
                        {
                            // Inserts the stamp before the extension, giving a name like
                            // FirmwareLoader_DD_MM_YYYY_HH_mm_ss.log; Replace acts on every ".log"
                            // in the name.
                            var newName = fi1.Name.Replace(".log", $"_{GetTimeStringFormat()}.log");
                            if (fi1.DirectoryName != null)
                            {
                                File.Move(logFileWithPath, Path.Combine(fi1.DirectoryName, newName));
                            }
                        }
                        else
                        {
                            File.Delete(logFileWithPath);
                        }
                    }

                    // Written whether or not the file was rotated; after a rename or delete,
                    // AppendText creates a fresh file, so the new file begins with this separator.
                    Separator(GetTimeString());
                }
                else
                {
                    // CreateText creates the file or empties an existing one, and the writer is
                    // closed at once so later appends can open it.
                    File.CreateText(logFileWithPath).Close();
                }
            }
            catch (Exception exception)
            {
                // Any failure disables logging for this instance by clearing the path, and the
                // method reports false.
                _tracing.Exception(exception);
                LogFilePath = string.Empty;
                return false;
            }

            _tracing.LeaveMethod();
            return true;
        }

        [ExcludeFromCodeCoverage]
        public void Separator(string time)
        {
            WriteLogLine("");
            var text = string.Format(CultureInfo.InvariantCulture, " {0} ", time);
            // Example: the timestamp is 19 characters, 21 with the surrounding spaces; PadLeft(39)
            // adds 18 '+' in front and PadRight(108) adds 69 after, giving a 108-character banner
            // between two empty lines.
            WriteLogLine(text.PadLeft(39, Separatorchar).PadRight(108, Separatorchar));
            WriteLogLine("");
        }

        [ExcludeFromCodeCoverage]
        public void WriteLogLineInternalError(int classId, string messageText, int messageId, bool ignoreTextBase)
        {
            var timeStamp = GetTimeString();
            var messageText1 = messageText;

            // With ignoreTextBase true, the caller's text is written as is; otherwise it is
            // replaced by the error text registered for messageId when one exists.
            if (!ignoreTextBase)
            {
                messageText1 = GetMessageText(QualityError, messageText, messageId, string.Empty);
            }

            var internal_text = string.Format(CultureInfo.InvariantCulture, HeaderFormatted, classId, "ERROR".PadRight(10, ' '), timeStamp, messageText1, messageId);
            WriteLogLine(internal_text);
        }

        [ExcludeFromCodeCoverage]
        public void WriteLogLineInternalError(int classId, string messageText, int messageId)
        {
            var timeStamp = GetTimeString();
            var messageText1 = GetMessageText(QualityError, messageText, messageId, "");
            var internal_text = string.Format(CultureInfo.InvariantCulture, HeaderFormatted, classId, "ERROR".PadRight(10, ' '), timeStamp, messageText1, messageId);
            WriteLogLine(internal_text);
        }

        [ExcludeFromCodeCoverage]
        public void WriteLogLineInternalWarning(int classId, string messageText, int messageId)
        {
            var timeStamp = GetTimeString();
            var messageText1 = GetMessageText(QualityWarning, messageText, messageId, "");
            var internal_text = string.Format(CultureInfo.InvariantCulture, HeaderFormatted, classId, "WARNING".PadRight(10, ' '), timeStamp, messageText1, messageId);
            WriteLogLine(internal_text);
        }

        [ExcludeFromCodeCoverage]
        public void WriteLogLineInternalInfo(int classId, string messageText, int messageId = 0, string data = "")
        {
            var timeStamp = GetTimeString();
            var messageText1 = GetMessageText(QualityInfo, messageText, messageId, data);
            // Info lines always show 0 as the message id, although messageId and data still select
            // the text.
            var internal_text = string.Format(CultureInfo.InvariantCulture, HeaderFormatted, classId, "INFO".PadRight(10, ' '), timeStamp, messageText1, 0);
            WriteLogLine(internal_text);
        }

        [ExcludeFromCodeCoverage]
        public void WriteLogLine(int classId, int messageQuality, DateTime timeStamp, string messageText, int messageId = 0, string data = "")
        {
            var messageText1 = GetMessageText(messageQuality, messageText, messageId, data);
            var messageQualityString = "INFO";
            // Info and internal-error qualities are labelled INFO with id 0, and warning and error
            // keep their id. Debug lines are dropped unless DebugMessages is set, and any other
            // quality value is written as INFO with its id unchanged.
            switch (messageQuality)
            {
                case QualityInfo:
                case QualityInternalError:
                    messageId = 0;
                    break;
                case QualityWarning:
                    messageQualityString = "WARNING";
                    break;
                case QualityError:
                    messageQualityString = "ERROR";
                    break;
                case QualityDebug:
                    if (!DebugMessages)
                    {
                        return;
                    }

                    messageQualityString = "DEBUG";
                    break;
            }

            // Uses the caller's timestamp, not the current time.
            var internalTimeStamp = GetTimeString(timeStamp);
            var internal_text = string.Format(CultureInfo.InvariantCulture, HeaderFormatted, classId, messageQualityString.PadRight(10, ' '), internalTimeStamp, messageText1, messageId);
            WriteLogLine(internal_text);
        }

        [ExcludeFromCodeCoverage]
        public void WriteLogLine(IMessageHandler message)
        {
            var messageText = GetMessageText(message.MessageQuality, message.Message, message.MessageId, message.Data);
            var messageQualityString = "INFO";
            var messageId = message.MessageId;
            // Same quality mapping as the overload above, applied to the handler's quality, class
            // id and timestamp.
            switch (message.MessageQuality)
            {
                case QualityWarning:
                    messageQualityString = "WARNING";
                    break;
                case QualityError:
                    messageQualityString = "ERROR";
                    break;
                case QualityDebug:
                    if (!DebugMessages)
                    {
                        return;
                    }

                    messageQualityString = "DEBUG";
                    break;
                case QualityInfo:
                case QualityInternalError:
                    messageId = 0;
                    break;
            }

            var timeStamp = GetTimeString(message.TimeStamp);
            var text = string.Format(CultureInfo.InvariantCulture, HeaderFormatted, message.MessageClassId, messageQualityString.PadRight(10, ' '), timeStamp, messageText, messageId);
            WriteLogLine(text);
        }

        private void WriteLogLine(string text)
        {
            // Skips silently when no file is open, which is the state after any failed open.
            if (string.IsNullOrEmpty(LogFilePath))
            {
                return;
            }

            try
            {
                // Appends are serialized on the path string instance; the file is reopened and
                // closed for every line, so nothing holds it open between writes.
                lock (LogFilePath)
                {
                    var file = File.AppendText(LogFilePath);
                    file.WriteLine(text);
                    file.Close();
                }
            }
            catch (IOException exception)
            {
                // I/O, access and argument errors are traced and swallowed so a logging failure
                // does not reach the caller; other exception types still propagate.
                _tracing.Exception(exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                _tracing.Exception(exception);
            }
            catch (ArgumentException exception)
            {
                _tracing.Exception(exception);
            }
        }

        /// <summary>
        /// The registered text wins when it is non-empty. Info qualities look it up by resourceId
        /// with data, warning and error by resourceId alone, and any other quality, such as debug,
        /// keeps the given text.
        /// </summary>
        private static string GetMessageText(int quality, string defaultMessageText, int resourceId, string data)
        {
            var messageText = defaultMessageText;

            switch (quality)
            {
                case QualityInfo:
                case QualityInternalError:
                    var infoText = FirmwareLoaderTextHandler.GetInfoText(resourceId, data);
                    if (!string.IsNullOrEmpty(infoText))
                    {
                        messageText = infoText;
                    }

                    break;
                case QualityWarning:
                case QualityError:
                    var errorText = FirmwareLoaderTextHandler.GetErrorText(resourceId);
                    if (!string.IsNullOrEmpty(errorText))
                    {
                        messageText = errorText;
                    }

                    break;
            }

            return messageText;
        }

        private static string GetTimeString()
        {
            // Local time, formatted with the invariant culture so the output does not depend on
            // regional settings.
            var timeStamp = DateTime.Now;
            return string.Format(CultureInfo.InvariantCulture, TimestampFormatted, timeStamp.Day, timeStamp.Month, timeStamp.Year, timeStamp.Hour, timeStamp.Minute,
                timeStamp.Second);
        }

        /// <summary>
        /// Underscore variant of the current local time, as used for rotated log names.
        /// </summary>
        public static string GetTimeStringFormat()
        {
            var timeStamp = DateTime.Now;
            return string.Format(CultureInfo.InvariantCulture, TimestampFormat, timeStamp.Day, timeStamp.Month, timeStamp.Year, timeStamp.Hour, timeStamp.Minute,
                timeStamp.Second);
        }

        private static string GetTimeString(DateTime timeStamp)
        {
            return string.Format(CultureInfo.InvariantCulture, TimestampFormatted, timeStamp.Day, timeStamp.Month, timeStamp.Year, timeStamp.Hour, timeStamp.Minute,
                timeStamp.Second);
        }

        /// <summary>
        /// Builds a tab-separated report: the timestamp and summary, then an "IP\tResult\tReason"
        /// header and one line per row, each on a new line. With clipboard false every part is also
        /// logged; with clipboard true nothing is written and only the text is returned.
        /// </summary>
        public string WriteSummary(DateTime timeStamp, int classId, string summery, List<string> resultTable, bool clipboard)
        {
            var clipboardResult = string.Empty;
            var messageQualityString = "INFO";
            const int errorCode = 0;
            var internalTimeStamp = GetTimeString(timeStamp);
            var text = string.Format(CultureInfo.InvariantCulture, HeaderFormatted, classId, messageQualityString.PadRight(10, ' '), internalTimeStamp, summery, errorCode);
            if (!clipboard)
            {
                WriteLogLine(text);
            }

            clipboardResult += internalTimeStamp + '\t' + summery;

            // With no rows the method returns an empty string; when clipboard is false, the
            // summary line has already been logged by then.
            if (resultTable == null || !resultTable.Any())
            {
                return string.Empty;
            }

            var messageText1 = "IP\tResult\tReason";

            if (!clipboard)
            {
                WriteLogLine(messageText1);
            }

            clipboardResult += Environment.NewLine;
            clipboardResult += messageText1;

            foreach (var value in resultTable)
            {
                if (!clipboard)
                {
                    WriteLogLine(value);
                }

                clipboardResult += Environment.NewLine;
                clipboardResult += value;
            }

            return clipboardResult;
        }
    }
}
