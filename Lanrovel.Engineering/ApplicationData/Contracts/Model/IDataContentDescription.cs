namespace Lanrovel.Engineering.ApplicationData.Contracts.Model
{
    /// <summary>What a backup of a device's application data holds.</summary>
    public interface IDataContentDescription
    {
        /// <summary>The encoded type of the device the data was taken from.</summary>
        string EncodedType { get; }
    }
}
