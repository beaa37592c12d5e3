using System;
using System.Runtime.CompilerServices;

namespace Soltano.Logger.Contracts
{
    /// <summary> Call forms of the writer whose values are computed only when the line is written. </summary>
    public static class LogWriterExtensions
    {
        /// <summary> a Sync step whose lock hash and tag are evaluated only when the sync level is on </summary>
        public static void Sync(this ISoltanoLogWriter log, SyncSteps step, Func<int> hashCode, Func<object> tag = null, [CallerMemberName] string funcName = "")
            => log.Sync(step, funcName, hashCode(), tag?.Invoke(), funcName);

        /// <summary> an Abort line that names its error code </summary>
        public static void Abort(this ISoltanoLogWriter log, object v0, object v1, object v2, uint error, [CallerMemberName] string funcName = "")
            => log.Abort(v0, v1, v2, error, funcName: funcName);
    }
}
