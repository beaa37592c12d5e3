/*
 * Routes the tracers handed out per owner to Trace.WriteLine. Every line passes two checks: the
 * level switches of the base class and the namespace-prefix filter. Tracers keep a reference to
 * the adapter, so filter entries added later apply to tracers already handed out. The filter list
 * is locked on every access because tracing and adding entries can happen on different threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Lanrovel.Engineering.Adapter
{
    /// <summary>
    /// Writes trace lines to <see cref="Trace"/>, as "[level] owner: text". While the namespace
    /// filter is empty every owner is traced; otherwise only owners whose full type name (or, for
    /// WriteIf, whose category) starts with a filter entry.
    /// </summary>
    public class DefaultTraceAdapter : TracingBase
    {
        /// <summary>
        /// Entries are only ever added and are never removed.
        /// </summary>
        private readonly List<string> namespaceFilter = new List<string>();

        public void AddNamespaceToFilter(string nameSpace)
        {
            lock (this.namespaceFilter)
            {
                this.namespaceFilter.Add(nameSpace);
            }
        }

        /// <summary>
        /// A Type owner is traced under its own name, and any other owner under its runtime type's
        /// name. A null owner gets an empty name.
        /// </summary>
        public override SystemManager.ITracing GetTracing(object owner)
        {
            return new Tracer(this, (owner as Type ?? owner?.GetType())?.FullName ?? string.Empty);
        }

        private bool Admits(string name)
        {
            lock (this.namespaceFilter)
            {
                // Matching is an ordinal, case-sensitive prefix test. The entry
                // "Lanrovel.Engineering" therefore also admits "Lanrovel.EngineeringTools.X".
                return this.namespaceFilter.Count == 0 || this.namespaceFilter.Any(entry => name.StartsWith(entry, StringComparison.Ordinal));
            }
        }

        private void Write(string level, string owner, string format, object[] args)
        {
            // Without arguments the text is written as given, so braces in a plain message do not
            // make string.Format throw.
            string text = args == null || args.Length == 0 ? format : string.Format(CultureSettings.RegionalSettings, format, args);
            Trace.WriteLine(string.Format("[{0}] {1}: {2}", level, owner, text));
        }

        private sealed class Tracer : SystemManager.ITracing
        {
            private readonly DefaultTraceAdapter adapter;
            private readonly string owner;

            public Tracer(DefaultTraceAdapter adapter, string owner)
            {
                this.adapter = adapter;
                this.owner = owner;
            }

            public void Debug(string format, params object[] args) => this.WriteLevel(this.adapter.IsDebugEnabled, "Debug", format, args);

            public void Info(string format, params object[] args) => this.WriteLevel(this.adapter.IsInfoEnabled, "Info", format, args);

            public void Error(string format, params object[] args) => this.WriteLevel(this.adapter.IsErrorEnabled, "Error", format, args);

            /// <summary>
            /// A null exception gives a line with empty text.
            /// </summary>
            public void Exception(Exception exception) => this.WriteLevel(this.adapter.IsErrorEnabled, "Exception", exception?.ToString(), null);

            public void Exception(string message, Exception exception) => this.WriteLevel(this.adapter.IsErrorEnabled, "Exception", message + Environment.NewLine + exception, null);

            public void WriteIf(string category, string format, params object[] args)
            {
                // The category serves both as the line's label and as a second name the filter may
                // admit.
                if (this.adapter.IsDebugEnabled && (this.adapter.Admits(this.owner) || this.adapter.Admits(category)))
                {
                    this.adapter.Write(category, this.owner, format, args);
                }
            }

            public void EnterMethod(params object[] args) => this.WriteCall(this.adapter.IsMethodTraceEnabled, "Enter", args);

            public void LeaveMethod(params object[] args) => this.WriteCall(this.adapter.IsMethodTraceEnabled, "Leave", args);

            public void EnterService(params object[] args) => this.WriteCall(this.adapter.IsServiceTraceEnabled, "EnterService", args);

            public void LeaveService(params object[] args) => this.WriteCall(this.adapter.IsServiceTraceEnabled, "LeaveService", args);

            private void WriteLevel(bool enabled, string level, string format, object[] args)
            {
                if (enabled && this.adapter.Admits(this.owner))
                {
                    this.adapter.Write(level, this.owner, format, args);
                }
            }

            /// <summary>Names the method that called the Enter or Leave member, with its arguments.</summary>
            private void WriteCall(bool enabled, string level, object[] args)
            {
                if (enabled && this.adapter.Admits(this.owner))
                {
                    // Frame 0 is WriteCall and frame 1 is the Enter or Leave member, so frame 2 is
                    // the method that called the tracer.
                    string method = new StackFrame(2).GetMethod()?.Name;
                    // Arguments are joined by their ToString text; no arguments give "Name()".
                    this.adapter.Write(level, this.owner, method + "(" + string.Join(", ", args ?? new object[0]) + ")", null);
                }
            }
        }
    }
}
