/*
 * Flattens all parameter sets of a parameter file data set into three lists: valid values, invalid
 * values, and unknown values converted to strings. The lists are built eagerly in the constructor
 * with ToList, so later changes to the data set do not show in them.
 */
using System.Collections.Generic;
using System.Linq;
using Lanrovel.Engineering.ParameterFileManager.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Model;

namespace Lanrovel.Engineering.ParameterSetTransfer.Contracts.Model
{
    /// <summary>The values of all sets of a checked parameter file, as one download.</summary>
    public class DownloadParameterSetData
    {
        public DownloadParameterSetData(IParameterFileDataSet dataSet)
        {
            // A null data set or null ParameterSets gives three empty lists instead of an
            // exception.
            IList<IParameterSetValues> sets = dataSet?.ParameterSets ?? (IList<IParameterSetValues>)new List<IParameterSetValues>();
            this.ParameterValues = sets.SelectMany(set => set.ValidParameterValues).ToList();
            this.InvalidParameterValues = sets.SelectMany(set => set.InvalidParameterValues).ToList();
            // Unknown values are formatted with the invariant culture, so a value of 1.5 becomes
            // "1.5" whatever the user's regional settings are.
            this.UnknownParameterValues = sets.SelectMany(set => set.UnknownParameterValues)
                .Select(pair => new KeyValuePair<ParameterId, string>(pair.Key, System.Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture))).ToList();
        }

        public IEnumerable<IParameterValue> ParameterValues { get; }

        public IEnumerable<IParameterValue> InvalidParameterValues { get; }

        public IEnumerable<KeyValuePair<ParameterId, string>> UnknownParameterValues { get; }
    }
}
