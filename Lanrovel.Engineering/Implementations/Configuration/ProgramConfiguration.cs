/*
 * Reads one appSettings entry and converts it to T with T's TypeDescriptor converter under
 * invariant culture.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using Lanrovel.Engineering.Configuration.Contracts.Services;

namespace Lanrovel.Implementations.Configuration
{
    /// <summary>The settings of the program, read from the appSettings of its configuration file.</summary>
    public class ProgramConfiguration : IConfiguration
    {
        public T GetValue<T>(string key, T defaultValue)
        {
            string text = ConfigurationManager.AppSettings[key];
            // A missing key gives null, and so the default.
            if (text == null)
            {
                return defaultValue;
            }

            // Any failed conversion also gives the default, e.g. GetValue("Timeout", 5) on the
            // text "abc" returns 5.
            try
            {
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}
