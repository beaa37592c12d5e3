using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

using Soltano.ErrorCodes;
using Soltano.Driver.Contracts;
using Soltano.Logger.Contracts;


namespace Soltano.Driver.Common
{
    public partial class DriverCommon
    {
        #region ReadConfig
        /// <summary> method reads config from xml file inside project folder, when even failing method is successful
        /// due to defaults, failures will be recorded in log if opened </summary>
        /// <param name="configFileName"> the file name of configfile .xml inside prohect / configs folder </param>
        /// <returns> returns true configuration has been read successfully </returns>
        protected DriverResult ReadConfigFromXml(string configFileName)
        {
            Log.RNeop?.Neop("enter", configFileName, LogMask, LogCat.Config);

            // The path is fixed under %ProgramData%. If the variable is missing, the concatenation
            // starts from an empty string and gives a relative path.
            string drvPath = Environment.GetEnvironmentVariable("ProgramData") + @"\LCommunication\Communication\Soltano\" + configFileName;
            XmlReader configReader;
            try
            {
                // XmlReader.Create fails here for a missing or unreadable file. That path falls
                // back to the defaults and reports the exception's HResult.
                configReader = XmlReader.Create(drvPath);
            }
            catch (Exception ex)
            {
                Log.ROn?.Catch("any Exception", ex.HResult, drvPath, ex.ToString(), LogMask, LogCat.Config);
                Log.ROn?.Error("config read failed, use default");
                DefaultConfig();


                return new DriverResult(ex.HResult, LanrovelExtErrorClass.Idpp);
            }

            try
            {
                // The loop looks at every element named Config at any depth, and each attribute on
                // it becomes one config item. A later attribute with the same name overwrites an
                // earlier one.
                configReader.MoveToContent();

                do
                {
                    if (configReader.NodeType != XmlNodeType.Element)
                        continue;

                    if (configReader.Name == "Config")
                    {
                        while (configReader.MoveToNextAttribute())
                        {
                            Log.ROn?.On(configFileName, configReader.Name, configReader.Value, LogMask, LogCat.Config);
                            // Remove followed by Add makes each attribute overwrite any default
                            // already in the dictionary. Remove on a missing key does nothing.
                            ConfigData.Remove(configReader.Name);
                            ConfigData.Add(configReader.Name, configReader.Value);
                        }
                    }
                } while (configReader.Read());
            }
            catch (XmlException ex)
            {
                // If parsing fails partway, the attributes read so far are already in ConfigData.
                // DefaultConfig then runs on top of them.
                Log.ROn?.Catch("ABORT", "invalid XML", drvPath, ex.ToString(), LanrovelErrorCodes.ErrConfigFormat, LogMask, LogCat.Config);
                Log.ROn?.Error("config read failed, use default");
                DefaultConfig();

                return new DriverResult(LanrovelErrorCodes.ErrConfigFormat);
            }
            catch (Exception ex)
            {
                Log.ROn?.Catch("ABORT, any Exception", ex.HResult, drvPath, ex.ToString(), LogMask, LogCat.Config);
                Log.ROn?.Error("config read failed, use default");
                DefaultConfig();

                return new DriverResult(ex.HResult, LanrovelExtErrorClass.Idpp);
            }
            finally
            {
                configReader.Close();
            }

            Log.RNeop?.Neop("leave", configFileName, LogMask, LogCat.Config);
            // An empty result means success. A file with no Config element also ends here, and
            // ConfigData keeps whatever it held before.
            return new DriverResult();
        }

        /// <summary> inserts/overrides configuration item with default data </summary>
        /// <param name="itemName"></param>
        /// <param name="itemValue"></param>
        protected void InsertDefaultConfigItem(string itemName, string itemValue)
        {
            Log.ROn?.On(Name, itemName, itemValue, LogMask, LogCat.Config);
            // Remove followed by Add lets this call both insert a new item and replace an existing
            // one without throwing on a duplicate key.
            ConfigData.Remove(itemName);
            ConfigData.Add(itemName, itemValue);
        }

        /// <summary> the configuration value of itemName as T, or defaultValue when it is missing (see DriverHelper.GetConfigValue) </summary>
        protected T GetConfigValue<T>(string itemName, T defaultValue) => GetConfigValue<T>(itemName, (object)defaultValue);

        /// <summary> as above, with a default of another type that is converted to T </summary>
        protected T GetConfigValue<T>(string itemName, object defaultValue) =>
            (T)DriverHelper.GetConfigValue(ConfigData, itemName, defaultValue, typeof(T), Log, LogMask);

        /// <summary> frame work function: read needed configuration </summary>
        protected abstract void DefaultConfig();
        #endregion
    }
}
