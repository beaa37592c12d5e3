using System.Runtime.CompilerServices;

namespace Soltano.Logger.Contracts
{
    /// <summary>
    /// Older names of the log calls, kept for the parts written against them. Each forwards to the
    /// writer of its level and writes nothing while that level is off.
    /// </summary>
    public static class SoltanoLogForwards
    {
        /// <summary> a trace line: the standard level </summary>
        public static void RfTrace(this ISoltanoLog log, object v0 = null, object v1 = null, object v2 = null, object v3 = null, object v4 = null,
            [CallerMemberName] string funcName = "") => log.RStd?.Std(v0, v1, v2, v3, v4, funcName: funcName);

        public static void RfNeop(this ISoltanoLog log, object v0 = null, object v1 = null, object v2 = null, object v3 = null, object v4 = null,
            [CallerMemberName] string funcName = "") => log.RNeop?.Neop(v0, v1, v2, v3, v4, funcName: funcName);

        /// <summary> a step of a lock, tagged by its lock count </summary>
        public static void RfSync(this ISoltanoLog log, string name, int hashCode, byte tag, [CallerMemberName] string funcName = "")
            => log.RSync?.Sync(SyncSteps.Lock, name, hashCode, tag, funcName);

        /// <summary> a call that ends early: an abort line of the On level </summary>
        public static void OnCompAbortDbg(this ISoltanoLog log, object v0 = null, object v1 = null, object v2 = null, object v3 = null, object v4 = null,
            [CallerMemberName] string funcName = "") => log.ROn?.Abort(v0, v1, v2, v3, v4, funcName: funcName);

        public static void OnCompError(this ISoltanoLog log, object v0 = null, object v1 = null, object v2 = null, object v3 = null, object v4 = null,
            [CallerMemberName] string funcName = "") => log.ROn?.Error(v0, v1, v2, v3, v4, funcName: funcName);

        public static void Err(this ISoltanoLog log, string text, string name, [CallerMemberName] string funcName = "")
            => log.ROn?.Error(text, name, funcName: funcName);
    }
}
