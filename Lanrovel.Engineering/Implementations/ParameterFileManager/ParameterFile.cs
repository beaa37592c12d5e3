/*
 * Parses a parameter file into its header settings and its sets of id and value-text pairs. Read
 * goes through the lines once: blank and comment lines are skipped, a set header starts a new set,
 * and every other line must hold '='. Before the first header such lines are settings; after it
 * they are values whose ids ParseId turns into code or index ids. FileName keeps the full path,
 * and values stay as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Lanrovel.Engineering.ApplicationData.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.ParameterFileManager.Contracts.Model;

namespace Lanrovel.Implementations.ParameterFileManager
{
    /// <summary>
    /// A parameter file (.gdc), a text file: "Source=" (None, Lanrovel or Customer),
    /// "LoadLanrovelDefault=" (true or false) and "EncodedType=" (the type of the device the file was made
    /// for, optional) before the first set, then sets "[ParameterSet n]" (n from 1)
    /// of lines "id=value", the id as written (C00009/0, I2D01:3); '#' starts a comment line.
    /// </summary>
    internal sealed class ParameterFile : IParameterFileInfo
    {
        /// <summary>
        /// C followed by decimal digits, with an optional "/" and decimal subcode: "C00009/0" gives
        /// code 9, subcode 0.
        /// </summary>
        private static readonly Regex Code = new Regex(@"^C(\d+)(?:/(\d+))?$");
        private static readonly Regex Index = new Regex(@"^I([0-9A-Fa-f]+)(?::(\d+))?$");
        private static readonly Regex SetHeader = new Regex(@"^\[ParameterSet (\d+)\]$");

        private ParameterFile(string fileName)
        {
            this.FileName = fileName;
        }

        public string FileName { get; }

        public GdcDataSource Source { get; private set; }

        public bool? LoadLanrovelDefault { get; private set; }

        public string EncodedType { get; private set; }

        /// <summary>The values as text, by set number.</summary>
        public SortedDictionary<int, List<KeyValuePair<ParameterId, string>>> Sets { get; } = new SortedDictionary<int, List<KeyValuePair<ParameterId, string>>>();

        /// <summary>The file's content; null where it cannot be read or an id is not one.</summary>
        public static ParameterFile Read(FileInfo file)
        {
            if (!file.Exists)
            {
                return null;
            }

            var content = new ParameterFile(file.FullName);
            // Null until the first set header; this tells setting lines apart from value lines.
            List<KeyValuePair<ParameterId, string>> set = null;
            foreach (string raw in File.ReadAllLines(file.FullName))
            {
                string line = raw.Trim();
                Match header = SetHeader.Match(line);
                int separator = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                else if (header.Success)
                {
                    set = new List<KeyValuePair<ParameterId, string>>();
                    // A repeated set number replaces the earlier set with the new one.
                    content.Sets[int.Parse(header.Groups[1].Value, CultureInfo.InvariantCulture)] = set;
                }
                else if (separator < 0)
                {
                    // A line that is neither blank, comment nor header and has no '=' makes the
                    // whole file unreadable.
                    return null;
                }
                else if (set == null)
                {
                    // Setting names other than the three known ones are ignored.
                    content.ReadSetting(line.Substring(0, separator).Trim(), line.Substring(separator + 1).Trim());
                }
                else
                {
                    ParameterId id = ParseId(line.Substring(0, separator).Trim());
                    if (id == null)
                    {
                        return null;
                    }

                    // Everything after the first '=' is the value, so a value may itself contain
                    // '='.
                    set.Add(new KeyValuePair<ParameterId, string>(id, line.Substring(separator + 1).Trim()));
                }
            }

            return content;
        }

        private static ParameterId ParseId(string text)
        {
            Match code = Code.Match(text);
            Match index = Index.Match(text);
            // Code ids are tried before index ids; text matching neither gives null, which makes
            // Read return null.
            return code.Success ? new CodeId(int.Parse(code.Groups[1].Value, CultureInfo.InvariantCulture), SubNumber(code))
                : index.Success ? new IndexId(int.Parse(index.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture), SubNumber(index))
                : (ParameterId)null;
        }

        private static int SubNumber(Match match)
        {
            // A missing subnumber counts as 0, so "C00009" is code 9, subcode 0.
            return match.Groups[2].Success ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
        }

        private void ReadSetting(string name, string value)
        {
            if (name == "Source")
            {
                this.Source = (GdcDataSource)Enum.Parse(typeof(GdcDataSource), value, true);
            }
            else if (name == "LoadLanrovelDefault")
            {
                this.LoadLanrovelDefault = bool.Parse(value);
            }
            else if (name == "EncodedType")
            {
                this.EncodedType = value;
            }
        }
    }
}
