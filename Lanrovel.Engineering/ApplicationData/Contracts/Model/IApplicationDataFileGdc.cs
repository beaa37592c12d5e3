namespace Lanrovel.Engineering.ApplicationData.Contracts.Model
{
    /// <summary>A parameter set file (GDC) with what it says about its values.</summary>
    public interface IApplicationDataFileGdc : IApplicationDataFile
    {
        /// <summary>Whether the device is to load the Lanrovel default values first; null where the file does not say.</summary>
        bool? LoadLanrovelDefault { get; }

        GdcDataSource Source { get; }
    }
}
