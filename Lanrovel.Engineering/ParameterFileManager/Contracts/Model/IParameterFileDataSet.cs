namespace Lanrovel.Engineering.ParameterFileManager.Contracts.Model
{
    /// <summary>The values of a parameter file, checked against a device.</summary>
    public interface IParameterFileDataSet
    {
        /// <summary>The file's parameter sets in the order of their numbers.</summary>
        ReadOnlyCollection<IParameterSetValues> ParameterSets { get; }
    }
}
