using Lanrovel.Engineering;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>The result of a read or write of a boot-loader adapter.</summary>
    internal class BootProtocolCommunicationAdapter : IFtdiAdapterResultHandler
    {
        public uint Value { get; set; }

        public uint Status { get; set; }

        public ReadOnlyCollection<byte> Data { get; set; }
    }
}
