namespace Lanrovel.Engineering.ApplicationData.Contracts.Model
{
    /// <summary>Who made the values of a parameter set file.</summary>
    public enum GdcDataSource
    {
        None,
        Lanrovel,
        Customer,
    }
}
