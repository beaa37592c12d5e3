/*
 * Declares the per-level write calls that ISoltanoLog hands out through its R* properties and that
 * LogWriterExtensions wrap. Every call has the same shape: thirteen optional values v0 to v12 and
 * a trailing funcName, which CallerMemberName fills at compile time with the calling member's
 * name. A wrapper must pass its own funcName on, as LogWriterExtensions does, or each line would
 * carry the wrapper's name.
 */
using System.Runtime.CompilerServices;

namespace Soltano.Logger.Contracts
{
    /// <summary>
    /// Writes one log line of a level. The values are written in order; LogCat values among them
    /// give the line's categories. funcName is filled with the caller's name unless given.
    /// </summary>
    public interface ISoltanoLogWriter
    {
        /// <summary>
        /// Neop, On, Std and Dbg pair with ISoltanoLog's RNeop, ROn, RStd and RDbg writers and its
        /// NeopReleased, OnReleased, StdReleased and DbgReleased flags.
        /// </summary>
        void Neop(object v0 = null, object v1 = null, object v2 = null, object v3 = null, object v4 = null, object v5 = null, object v6 = null,
            object v7 = null, object v8 = null, object v9 = null, object v10 = null, object v11 = null, object v12 = null, [CallerMemberName] string funcName = "");

        void On(object v0 = null, object v1 = null, object v2 = null, object v3 = null, object v4 = null, object v5 = null, object v6 = null,
            object v7 = null, object v8 = null, object v9 = null, object v10 = null, object v11 = null, object v12 = null, [CallerMemberName] string funcName = "");

        /// <summary>
        /// funcName has to be passed by name, as LogWriterExtensions.Abort does; passed by
        /// position, it would land in the next free value slot.
        /// </summary>
        void Std(object v0 = null, object v1 = null, object v2 = null, object v3 = null, object v4 = null, object v5 = null, object v6 = null,
            object v7 = null, object v8 = null, object v9 = null, object v10 = null, object v11 = null, object v12 = null, [CallerMemberName] string funcName = "");

        void Dbg(object v0 = null, object v1 = null, object v2 = null, object v3 = null, object v4 = null, object v5 = null, object v6 = null,
            object v7 = null, object v8 = null, object v9 = null, object v10 = null, object v11 = null, object v12 = null, [CallerMemberName] string funcName = "");

        /// <summary>
        /// Abort, Error, Warn and Catch have no R* writer or Released flag of their own in
        /// ISoltanoLog.
        /// </summary>
        void Abort(object v0 = null, object v1 = null, object v2 = null, object v3 = null, object v4 = null, object v5 = null, object v6 = null,
            object v7 = null, object v8 = null, object v9 = null, object v10 = null, object v11 = null, object v12 = null, [CallerMemberName] string funcName = "");

        void Error(object v0 = null, object v1 = null, object v2 = null, object v3 = null, object v4 = null, object v5 = null, object v6 = null,
            object v7 = null, object v8 = null, object v9 = null, object v10 = null, object v11 = null, object v12 = null, [CallerMemberName] string funcName = "");

        void Warn(object v0 = null, object v1 = null, object v2 = null, object v3 = null, object v4 = null, object v5 = null, object v6 = null,
            object v7 = null, object v8 = null, object v9 = null, object v10 = null, object v11 = null, object v12 = null, [CallerMemberName] string funcName = "");

        void Catch(object v0 = null, object v1 = null, object v2 = null, object v3 = null, object v4 = null, object v5 = null, object v6 = null,
            object v7 = null, object v8 = null, object v9 = null, object v10 = null, object v11 = null, object v12 = null, [CallerMemberName] string funcName = "");

        /// <summary> one step of taking or leaving a lock or event; tag pairs the steps of one access </summary>
        void Sync(SyncSteps step, string name, int hashCode, object tag = null, [CallerMemberName] string funcName = "");
    }
}
