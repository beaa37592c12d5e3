namespace Lanrovel.Model.Device.Identification
{
    /// <summary>What identifies a device or module type.</summary>
    public interface IDeviceIdentity
    {
        /// <summary>The type code of the device or module, e.g. "E84AVSCE".</summary>
        string EncodedType { get; }
    }
}
