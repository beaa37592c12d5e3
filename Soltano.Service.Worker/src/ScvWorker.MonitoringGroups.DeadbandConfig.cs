/*
 * Reads a per-mill deadband value from an XML settings file under the ProgramData folder, falling
 * back to the caller's default whenever the value can't be obtained. The work runs in three
 * guarded stages: create the reader, move to the first content node, then walk every node looking
 * for an element named Config with a DeadBandPerMill attribute. A failure at any stage logs the
 * cause and returns the default at once.
 */
using Soltano.Service.Contracts;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Soltano.Service.Worker
{
    /// <summary>
    ///    SoltanoServerWorker: monitoring group commands
    /// </summary>
    public partial class SoltanoServerWorker : Soltano.Service.Worker.Contracts.ISoltanoServerWorker
    {
        /// <summary>
        /// Attempts to read deadband per mill from config file 
        /// which is located in %ProgramData%\LCommunication\Communication\Soltano\Soltano.Service.xml
        /// </summary>
        /// <param name="defaultDeadBandPerMill">the fallback value in rage 0..1000</param>
        private uint ReadDeadbandFromConfig(uint defaultDeadBandPerMill)
        {
            //get config
            string configFilePath = Environment.GetEnvironmentVariable("ProgramData") + "\\LCommunication\\Communication\\Soltano\\Soltano.Service.xml";

            // Declared outside the first try so the later stages can use the reader once creation
            // has succeeded.
            System.Xml.XmlReader reader;
            // Starts at the default, so a file with no matching attribute still yields the
            // default.
            uint deadbandPerMill = defaultDeadBandPerMill;
            try
            {
                // Any other failure here, such as a missing file, falls through to the general
                // catch below rather than the security one.
                reader = System.Xml.XmlReader.Create(configFilePath);
            }
            catch (System.Security.SecurityException exc)
            {
                // Permission failures are caught separately so they are logged with their own
                // code.
                _log.Catch("no permission", configFilePath, exc.ToString(), 0xDDE1000F);
                _log.Error("config read failed, use default", defaultDeadBandPerMill);
                return defaultDeadBandPerMill;
            }
            catch (Exception exc)
            {
                _log.Catch("any Exception", exc.HResult, configFilePath, exc.ToString(), 0xDDE100FF);
                _log.Error("config read failed, use default", defaultDeadBandPerMill);
                return defaultDeadBandPerMill;
            }

            try
            {
                // MoveToContent skips the declaration, whitespace and comments; a malformed start
                // raises XmlException here.
                reader.MoveToContent();
            }
            catch (System.Xml.XmlException exc)
            {
                _log.Catch("invalid XML", configFilePath, exc.ToString(), 0xDDE10010);
                _log.Error("config read failed, use default", defaultDeadBandPerMill);
                return defaultDeadBandPerMill;
            }
            catch (Exception exc)
            {
                _log.Catch("any Exception", exc.HResult, configFilePath, exc.ToString(), 0xDDE100FF);
                _log.Error("config read failed, use default", defaultDeadBandPerMill);
                return defaultDeadBandPerMill;
            }

            try
            {
                //read config
                do
                {
                    // The do-while tests the current node before Read advances, so the root
                    // element reached by MoveToContent is checked too; if the root itself is
                    // Config, its attribute is found.
                    if (reader.NodeType == System.Xml.XmlNodeType.Element)
                    {
                        if (reader.Name == "Config")
                        {
                            // attributes of the config element
                            while (reader.MoveToNextAttribute())
                            {
                                if (reader.Name == "DeadBandPerMill")
                                {
                                    // A later match overwrites an earlier one, so the last
                                    // DeadBandPerMill in document order wins; text such as "-5" or
                                    // "abc" makes the conversion throw, and the method returns the
                                    // default.
                                    deadbandPerMill = System.Convert.ToUInt32(reader.Value);
                                }
                            }
                        }
                    }
                } while (reader.Read());
            }
            catch (System.Xml.XmlException exc)
            {
                _log.Catch("invalid XML", configFilePath, exc.ToString(), 0xDDE10010);
                _log.Error("config read failed, use default", defaultDeadBandPerMill);
                return defaultDeadBandPerMill;
            }
            catch (Exception exc)
            {
                _log.Error("config read failed, use default", defaultDeadBandPerMill);
                _log.Catch("any Exception", exc.HResult, configFilePath, exc.ToString(), 0xDDE100FF);
                return defaultDeadBandPerMill;
            }

            // Either the last parsed value or the untouched default.
            return deadbandPerMill;
        }
    }
}
