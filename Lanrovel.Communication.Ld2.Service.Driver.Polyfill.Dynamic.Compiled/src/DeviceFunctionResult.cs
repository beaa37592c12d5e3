using Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Resources;

namespace Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Dynamic.Compiled
{
    /// <summary>
    /// Describes the result of a device function.
    /// </summary>
    public class DeviceFunctionResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceFunctionResult"/> class.
        /// </summary>
        /// <param name="isMatch"><c>true</c> if the device is described by the concerning device setting</param>
        /// <param name="deviceType">Contains the device type</param>
        /// <param name="maxReadBlockSize">Contains the maximum read block size</param>
        /// <param name="maxWriteBlockSize">Contains the maximum write block size</param>
        public DeviceFunctionResult(bool isMatch, string deviceType, int maxReadBlockSize, int maxWriteBlockSize)
        {
            IsMatch = isMatch;
            DeviceType = deviceType;
            MaxReadBlockSize = maxReadBlockSize;
            MaxWriteBlockSize = maxWriteBlockSize;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceFunctionResult"/> class.
        /// </summary>
        /// <param name="deviceType">Contains the device type</param>
        public DeviceFunctionResult(string deviceType)
            : this(false, deviceType, 0, 0)
        {
        }

        /// <summary>
        /// Contains the device type
        /// </summary>
        public string DeviceType { get; }

        /// <summary>
        /// <c>true</c> if the device is described by the concerning device setting
        /// </summary>
        public bool IsMatch { get; }

        /// <summary>
        /// Contains the maximum read block size
        /// </summary>
        public int MaxReadBlockSize { get; }

        /// <summary>
        /// Contains the maximum write block size
        /// </summary>
        public int MaxWriteBlockSize { get; }

        /// <inheritdoc/>
        public override string ToString()
        {
            return string.Format(TextData.ToStringDeviceFunctionResult, this.IsMatch, this.DeviceType);
        }
    }
}
