namespace Lanrovel.OSLoader
{
    /// <summary>Whether a device fits a firmware; if not, why, with the device's and the file's value.</summary>
    internal class ConsistentCheckResult
    {
        public ConsistentCheckResult(bool isConsistent)
        {
            this.IsConsistent = isConsistent;
        }

        public ConsistentCheckResult(CodeCheckErrors error, string deviceValue = null, string firmwareValue = null)
        {
            this.Error = error;
            this.DeviceValue = deviceValue;
            this.FirmwareValue = firmwareValue;
        }

        public bool IsConsistent { get; }

        public CodeCheckErrors Error { get; }

        public string DeviceValue { get; }

        public string FirmwareValue { get; }
    }
}
