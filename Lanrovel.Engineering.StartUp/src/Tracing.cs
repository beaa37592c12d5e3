/*
 * Configures trace output at start-up from an optional TraceConfig.xml in the application
 * directory. When the file exists, InitTracing applies an output file listener, per-level switches
 * and a namespace filter to SystemManager.CurrentTraceAdapter; when it is missing,
 * SwitchOffTracing clears every switch. Switches only reach TracingBase adapters and the filter
 * only DefaultTraceAdapter ones.
 */
using System.Diagnostics;
using System.IO;
using System.Xml;
using Lanrovel.Engineering.Adapter;

namespace Lanrovel.Engineering.StartUp
{
    /// <summary>
    /// Klasse zum Konfigurieren der Trace-Ausgabe über eine Datei
    /// </summary>
    public static class Tracing
    {
        public static void InitializeTracing(DirectoryInfo applicationDirectory)
        {
            // A null directory skips configuration entirely, so the adapter is neither configured
            // nor switched off and keeps its current settings.
            if (applicationDirectory != null)
            {
                // Trace-Informationen der DefaultTraceAdapter lesen
                var traceConfigFile = new FileInfo(Path.Combine(applicationDirectory.FullName, "TraceConfig.xml"));
                if (traceConfigFile.Exists)
                {
                    InitTracing(traceConfigFile);
                }
                else
                {
                    // Tracing der Anwendung abschalten
                    SwitchOffTracing();
                }
            }
        }

        /// <summary>
        /// Konfiguration des Tracings
        /// </summary>
        /// <param name="traceConfigFile">Konfigurationsdatei für das Tracing</param>
        private static void InitTracing(FileInfo traceConfigFile)
        {
            if (traceConfigFile == null || !traceConfigFile.Exists) return;

            // Any exception, such as malformed XML, an unopenable output path or a value
            // bool.Parse rejects, is swallowed by the empty catch; settings applied before it stay
            // in effect and later elements are skipped.
            try
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.Load(traceConfigFile.FullName);

                var rootElem = xmlDoc.DocumentElement;
                if (null == rootElem) return;

                // The indexer returns the first direct child element with this name or null, so
                // each setting is optional and later duplicates are ignored.
                var tmpElem = rootElem["Output"];
                // The inner text is used as a file path; a relative path resolves against the
                // current working directory, not the application directory.
                if (tmpElem != null)
                {
                    // Trace-Ausgabe auf Datei umlenken
                    Trace.Listeners.Add((new TextWriterTraceListener(File.OpenWrite(tmpElem.InnerText))));
                }

                // An absent element leaves its switch unchanged. Example: TraceWarn with text
                // false clears IsWarnEnabled; bool.Parse accepts true or false in any letter case
                // but throws on 1 or yes.
                if (SystemManager.CurrentTraceAdapter is TracingBase tracingBase)
                {
                    // TraceAdapter konfigurieren
                    tmpElem = rootElem["TraceDebug"];
                    if (tmpElem != null)
                    {
                        tracingBase.IsDebugEnabled = bool.Parse(tmpElem.InnerText);
                    }

                    tmpElem = rootElem["TraceWarn"];
                    if (tmpElem != null)
                    {
                        tracingBase.IsWarnEnabled = bool.Parse(tmpElem.InnerText);
                    }

                    tmpElem = rootElem["TraceInfo"];
                    if (tmpElem != null)
                    {
                        tracingBase.IsInfoEnabled = bool.Parse(tmpElem.InnerText);
                    }

                    tmpElem = rootElem["TraceError"];
                    if (tmpElem != null)
                    {
                        tracingBase.IsErrorEnabled = bool.Parse(tmpElem.InnerText);
                    }

                    tmpElem = rootElem["TraceFatal"];
                    if (tmpElem != null)
                    {
                        tracingBase.IsFatalEnabled = bool.Parse(tmpElem.InnerText);
                    }

                    tmpElem = rootElem["TraceMethods"];
                    if (tmpElem != null)
                    {
                        tracingBase.IsMethodTraceEnabled = bool.Parse(tmpElem.InnerText);
                    }

                    tmpElem = rootElem["TraceServices"];
                    if (tmpElem != null)
                    {
                        tracingBase.IsServiceTraceEnabled = bool.Parse(tmpElem.InnerText);
                    }
                }

                tmpElem = rootElem["Namespaces"];
                if (tmpElem != null)
                {
                    // Namensraumeinschraenkung konfigurieren
                    if (SystemManager.CurrentTraceAdapter is DefaultTraceAdapter traceAdapter)
                    {
                        // GetElementsByTagName searches all descendants, so every nested Namespace
                        // element is added in document order.
                        foreach (XmlElement xe in tmpElem.GetElementsByTagName("Namespace"))
                        {
                            traceAdapter.AddNamespaceToFilter(xe.InnerText);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Schaltet das Tracing im TraceAdapter aus
        /// </summary>
        private static void SwitchOffTracing()
        {
            // Only a TracingBase adapter is switched off, with all seven switches cleared.
            if (SystemManager.CurrentTraceAdapter is TracingBase tracingBase)
            {
                tracingBase.IsDebugEnabled = false;
                tracingBase.IsWarnEnabled = false;
                tracingBase.IsInfoEnabled = false;
                tracingBase.IsErrorEnabled = false;
                tracingBase.IsFatalEnabled = false;
                tracingBase.IsMethodTraceEnabled = false;
                tracingBase.IsServiceTraceEnabled = false;
                // Checked inside the TracingBase branch, so a DefaultTraceAdapter gets the fixed
                // filter entry only when it also derives from TracingBase.
                if (SystemManager.CurrentTraceAdapter is DefaultTraceAdapter traceAdapter)
                {
                    traceAdapter.AddNamespaceToFilter("NoValidEntryToPreventTracing");
                }
            }
        }
    }
}
