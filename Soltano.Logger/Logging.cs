using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Soltano.Logger.Contracts;

namespace Soltano.Logger
{
    /// <summary>
    /// The file log of a program or driver: %ProgramData%/LCommunication/Log/&lt;name&gt;.log. A line
    /// holds time, thread, level, entry kind, calling function, its categories and its values.
    /// Lines of a level that is off, or whose categories are all outside Mask, are not written.
    /// </summary>
    public partial class Logging : LogWriter, ISoltanoLog, ISoltanoLogSvc
    {
        private static readonly object _fileLock = new object();
        private readonly List<string> _headerBinaries = new List<string>();
        private readonly LogWriter _neop, _on, _std, _dbg, _sync;
        private bool _shutdown;

        public Logging(string name) : base(null, null)
        {
            var root = Environment.GetEnvironmentVariable("ProgramData") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            FilePath = Path.Combine(root, "LCommunication", "Log", name + ".log");
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            _neop = new LogWriter(this, "NEOP");
            _on = new LogWriter(this, "ON");
            _std = new LogWriter(this, "STD");
            _dbg = new LogWriter(this, "DBG");
            _sync = new LogWriter(this, "SYNC");
        }

        public string FilePath { get; }
        public LogCat Mask { get; set; } = (LogCat)ulong.MaxValue;
        public bool NeopReleased { get; set; }
        public bool OnReleased { get; set; } = true;
        public bool StdReleased { get; set; } = true;
        public bool DbgReleased { get; set; }
        public bool SyncReleased { get; set; }

        public ISoltanoLogWriter RNeop => NeopReleased ? _neop : null;
        public ISoltanoLogWriter ROn => OnReleased ? _on : null;
        public ISoltanoLogWriter RStd => StdReleased ? _std : null;
        public ISoltanoLogWriter RDbg => DbgReleased ? _dbg : null;
        public ISoltanoLogWriter RSync => SyncReleased ? _sync : null;
        public ISoltanoLogWriter RData => RDbg;

        public void LogHeaderBinaryList(string action, string name, string version)
        {
            lock (_headerBinaries)
            {
                if (action == "add")
                    _headerBinaries.Add($"{name}: {version}");
                else if (action == "remove")
                    _headerBinaries.RemoveAll(entry => entry.StartsWith(name + ": ", StringComparison.Ordinal));
            }
            Write("HEADER", action, name, version);
        }

        /// <summary> writes the last line; later lines are dropped </summary>
        public void Shutdown()
        {
            Write("HEADER", "Shutdown", nameof(Shutdown), string.Join("; ", _headerBinaries));
            _shutdown = true;
        }

        internal void Write(string level, string kind, string funcName, params object[] values)
        {
            var categories = values.OfType<LogCat>().Aggregate(LogCat.None, (all, cat) => all | cat);
            if (_shutdown || (categories != LogCat.None && (categories & Mask) == 0))
                return;

            var line = new StringBuilder();
            line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
                .Append($" [{Thread.CurrentThread.ManagedThreadId}] {level} {kind} {funcName} ({categories}):");
            var last = Array.FindLastIndex(values, v => v != null);
            for (var i = 0; i <= last; i++)
            {
                if (!(values[i] is LogCat))
                    line.Append(' ').Append(Format(values[i]));
            }
            // other writers of the same file (a second load of this assembly, another process) may hold it open
            lock (_fileLock)
                using (var writer = new StreamWriter(new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)))
                    writer.Write(line.AppendLine().ToString());
        }

        private static string Format(object value)
        {
            switch (value)
            {
                case null: return "null";
                case byte[] bytes: return BitConverter.ToString(bytes);
                case IFormattable number: return number.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }
    }
}
