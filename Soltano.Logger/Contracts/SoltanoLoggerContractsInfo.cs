namespace Soltano.Logger.Contracts
{
    /// <summary> The log contracts ship in the Soltano.Logger assembly, so both report its path and version. </summary>
    public static class SoltanoLoggerContractsInfo
    {
        public static string Version() => SoltanoLoggerInfo.Version();
    }
}
