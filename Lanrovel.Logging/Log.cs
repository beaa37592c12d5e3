/*
 * Log turns fluent entries into one text line each. Create gives every LogExpression the writer
 * this log shares; the expression gathers a level, text parts held as functions, an exception and
 * an optional stopwatch. Write formats them all at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Lanrovel.Logging.Contracts;

namespace Lanrovel.Logging
{
    /// <summary>
    /// Writes each log entry as one line to a text writer (standard error by default).
    /// </summary>
    public class Log : ILog
    {
        private readonly TextWriter writer;

        public Log() : this(Console.Error)
        {
        }

        public Log(TextWriter writer)
        {
            // Wrapping once here gives every expression of this log the same synchronized writer,
            // so concurrent Write calls do not mix their lines.
            this.writer = TextWriter.Synchronized(writer);
        }

        /// <inheritdoc/>
        public ILogExpression Create(string name = null) => new LogExpression(writer, name);

        private sealed class LogExpression : ILogExpression
        {
            private readonly TextWriter writer;
            private readonly string name;
            private readonly List<Func<string>> texts = new List<Func<string>>();
            private LogLevel level = LogLevel.Info;
            private Exception exception;
            private Stopwatch span;

            public LogExpression(TextWriter writer, string name)
            {
                this.writer = writer;
                this.name = name;
            }

            public ILogExpression Level(LogLevel value)
            {
                level = value;
                return this;
            }

            public ILogExpression Text(string format, params object[] args)
            {
                // The format is applied only at Write; without args it is kept as is, so braces in
                // plain text are not read as placeholders. Text("a{0}", 5) gives "a5".
                texts.Add(() => args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));
                return this;
            }

            public ILogExpression Text(Func<string> text)
            {
                texts.Add(text);
                return this;
            }

            public ILogExpression Error(Exception value)
            {
                exception = value;
                return this;
            }

            public ILogExpression StartSpan()
            {
                span = Stopwatch.StartNew();
                return this;
            }

            public void Write()
            {
                // Parts are joined with " | ", e.g. "Info Loader: a5 | b" after the local time of
                // day; a null name leaves the name empty.
                var line = string.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, level, name, string.Join(" | ", texts.ConvertAll(t => t())));
                if (span != null)
                {
                    // The time since the last StartSpan, since a second call replaces the
                    // stopwatch.
                    line += string.Format(CultureInfo.InvariantCulture, " ({0} ms)", span.ElapsedMilliseconds);
                }
                if (exception != null)
                {
                    // The exception's full text follows on its own lines.
                    line += Environment.NewLine + exception;
                }
                writer.WriteLine(line);
            }
        }
    }
}
