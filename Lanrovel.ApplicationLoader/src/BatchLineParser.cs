using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Lanrovel.ApplicationLoader
{
    /// <summary>
    /// Reads the batch line: switches "/Name=value" (or "-Name=value"), the names those of
    /// <see cref="BatchLineParserResult"/> (case ignored). DataFile and Connection (the device's IPv4
    /// address) are required; an unknown switch, one without a value or a missing one gives
    /// <see cref="Helper.ErrorExBatchInvalidNumberOfParameters"/>, a connection that is no IPv4 address
    /// <see cref="Helper.ErrorExBatchInvalidIp"/>.
    /// </summary>
    internal static class BatchLineParser
    {
        public static BatchLineParserResult Parse(IEnumerable<string> arguments)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string argument in arguments)
            {
                int separator = argument.IndexOf('=');
                if ((!argument.StartsWith("/", StringComparison.Ordinal) && !argument.StartsWith("-", StringComparison.Ordinal)) || separator < 2 || separator == argument.Length - 1)
                {
                    return Failed(Helper.ErrorExBatchInvalidNumberOfParameters);
                }

                values[argument.Substring(1, separator - 1)] = argument.Substring(separator + 1);
            }

            var result = new BatchLineParserResult { Result = true };
            foreach (KeyValuePair<string, string> value in values)
            {
                var property = typeof(BatchLineParserResult).GetProperty(value.Key, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                if (property == null || property.PropertyType != typeof(string))
                {
                    return Failed(Helper.ErrorExBatchInvalidNumberOfParameters);
                }

                property.SetValue(result, value.Value);
            }

            if (string.IsNullOrEmpty(result.DataFile) || string.IsNullOrEmpty(result.Connection))
            {
                return Failed(Helper.ErrorExBatchInvalidNumberOfParameters);
            }

            if (!IPAddress.TryParse(result.Connection, out IPAddress address) || address.AddressFamily != AddressFamily.InterNetwork || result.Connection.Split('.').Length != 4)
            {
                return Failed(Helper.ErrorExBatchInvalidIp);
            }

            return result;
        }

        private static BatchLineParserResult Failed(int error)
        {
            return new BatchLineParserResult { Result = false, ResultValue = error };
        }
    }
}
