using Soltano.Driver.Contracts;

namespace Soltano.ErrorCodes
{
    /// <summary> The error codes ship in the Soltano.Contracts assembly with the driver contracts. </summary>
    public static class SoltanoErrorCodesInfo
    {
        public static string Version() => SoltanoDriverContractsInfo.Version();
    }
}
