namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>Results of the boot-loader adapters.</summary>
    internal static class ErrorCodes
    {
        public const int Ok = 0;
    }
}
