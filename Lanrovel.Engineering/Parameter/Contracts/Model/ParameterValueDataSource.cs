namespace Lanrovel.Engineering.Parameter.Contracts.Model
{
    /// <summary>Where the values being written come from.</summary>
    public enum ParameterValueDataSource
    {
        /// <summary>Read from a device.</summary>
        Communication,
    }
}
