using System;
using System.Globalization;
using System.IO;

namespace Lanrovel.ApplicationLoader
{
    /// <summary>
    /// The log file of a run: one line an entry, "&lt;class id&gt;h| &lt;level&gt;| &lt;time&gt;| &lt;text&gt;| &lt;message id&gt;".
    /// A message id picks the text from the loader's texts (Info_&lt;id&gt; for information, the data filling {0};
    /// Error_&lt;id&gt; for errors); the given text stands where there is none. Without a
    /// file name nothing is written. Each writer returns the text it logged.
    /// </summary>
    internal class OldStyleLogFile
    {
        private readonly string fileName;

        public OldStyleLogFile(string fileName)
        {
            this.fileName = fileName;
            if (!string.IsNullOrEmpty(fileName))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            }
        }

        public string WriteLogLineInternalInfo(int classId, string messageText, int messageId = 0, string data = "")
        {
            return this.Write(classId, "INFO", messageId > 0 ? ApplicationLoaderTextHandler.GetInfoText(messageId, data) : null, messageText, 0);
        }

        public string WriteLogLineInternalWarning(int classId, string messageText)
        {
            return this.Write(classId, "WARNING", null, messageText, 0);
        }

        public string WriteLogLineInternalError(int classId, string messageText, int messageId = 0)
        {
            return this.Write(classId, "ERROR", messageId > 0 ? ApplicationLoaderTextHandler.GetErrorText(messageId) : null, messageText, messageId);
        }

        private string Write(int classId, string level, string resourceText, string messageText, int messageId)
        {
            string text = string.IsNullOrEmpty(resourceText) ? messageText : resourceText;
            if (!string.IsNullOrEmpty(this.fileName))
            {
                lock (this)
                {
                    File.AppendAllText(this.fileName, string.Format(CultureInfo.InvariantCulture, "{0:X4}h| {1,-10}| {2:dd.MM.yyyy HH:mm:ss}| {3}| {4}{5}", classId, level, DateTime.Now, text, messageId, Environment.NewLine));
                }
            }

            return text;
        }
    }
}
