/*
 * Sorts the entries of a parameter file, set by set, against the parameters a device has.
 * ReadParameterFile only loads the file. EvaluateParameterFile then walks each numbered set and
 * asks the injected parameter manager, once per entry, for the device's parameter and for a parse
 * of the entry's text. Each entry lands in one of three lists of a SetValues, and the sets are
 * gathered into one DataSet. EvaluateParameterFile needs its argument to be a ParameterFile, since
 * it casts it to one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Engineering.ParameterFileManager.Contracts.Model;
using Lanrovel.Engineering.ParameterFileManager.Contracts.Services;
using Lanrovel.Implementations.Parameter;
using Lanrovel.Model.Device;
using Microsoft.Practices.Unity;

namespace Lanrovel.Implementations.ParameterFileManager
{
    /// <summary>
    /// Reads parameter files (<see cref="ParameterFile"/>) and sorts their values by the device's
    /// parameters: valid, refused (not parsed or out of range), or of ids the device has no parameter for.
    /// </summary>
    internal sealed class ParameterFileManager : IParameterFileManager
    {
        /// <summary>
        /// Filled by Unity's property injection; every entry of every set goes through it.
        /// </summary>
        [Dependency]
        public IParameterManager ParameterManager { get; set; }

        public IParameterFileInfo ReadParameterFile(FileInfo file)
        {
            return ParameterFile.Read(file);
        }

        public IParameterFileDataSet EvaluateParameterFile(IParameterFileInfo parameterFileInfo, IDevice device, bool withoutDefaultValues)
        {
            // A null file info casts to null and yields a null data set rather than an empty one.
            var file = (ParameterFile)parameterFileInfo;
            return file == null ? null : new DataSet(file.Sets.Select(set => this.Evaluate(set.Key, set.Value, device, withoutDefaultValues)));
        }

        private IParameterSetValues Evaluate(int number, IEnumerable<KeyValuePair<ParameterId, string>> entries, IDevice device, bool withoutDefaultValues)
        {
            var values = new SetValues(number);
            foreach (KeyValuePair<ParameterId, string> entry in entries)
            {
                IParameter parameter = this.ParameterManager.GetParameter(device, entry.Key);
                // Parsing is only tried where the device has the parameter, so parsed is null
                // exactly when parameter is null.
                IParameterParseResult parsed = parameter == null ? null : this.ParameterManager.Parse(parameter, entry.Value);
                if (parameter == null)
                {
                    // The raw text is kept as the value, as there is no parameter to turn it into
                    // a typed value.
                    values.Unknown.Add(new KeyValuePair<ParameterId, object>(entry.Key, entry.Value));
                }
                else if (!parsed.Successful)
                {
                    // The refused text is still made into a value bound to its parameter, so it
                    // keeps the parameter with it.
                    values.Invalid.Add(this.ParameterManager.CreateParameterValue(parameter, entry.Value));
                }
                else if (!withoutDefaultValues || !Equals(parsed.Value.Value, ((DeviceParameter)parameter).Definition.Default))
                {
                    // With withoutDefaultValues set, a parsed value equal to the description's
                    // default is dropped and ends up in none of the three lists; with default 0,
                    // an entry parsing to 0 is left out and one parsing to 5 is kept.
                    values.Valid.Add(parsed.Value);
                }
            }

            return values;
        }

        private sealed class DataSet : IParameterFileDataSet
        {
            public DataSet(IEnumerable<IParameterSetValues> sets)
            {
                this.ParameterSets = new ReadOnlyCollection<IParameterSetValues>(sets);
            }

            public ReadOnlyCollection<IParameterSetValues> ParameterSets { get; }
        }

        /// <summary>
        /// Holds one set's entries. Evaluate fills the mutable lists, and the interface reads them
        /// through the enumerable views.
        /// </summary>
        private sealed class SetValues : IParameterSetValues
        {
            public SetValues(int number)
            {
                this.Number = number;
            }

            public int Number { get; }

            public List<IParameterValue> Valid { get; } = new List<IParameterValue>();

            public List<IParameterValue> Invalid { get; } = new List<IParameterValue>();

            public List<KeyValuePair<ParameterId, object>> Unknown { get; } = new List<KeyValuePair<ParameterId, object>>();

            public IEnumerable<IParameterValue> ValidParameterValues => this.Valid;

            public IEnumerable<IParameterValue> InvalidParameterValues => this.Invalid;

            public IEnumerable<KeyValuePair<ParameterId, object>> UnknownParameterValues => this.Unknown;
        }
    }
}
