using Soltano.Driver.Contracts;

namespace Soltano.Service.Contracts
{
    /// <summary> The service contracts ship in the Soltano.Contracts assembly with the driver contracts. </summary>
    public static class SoltanoServiceContractsInfo
    {
        public static string Version() => SoltanoDriverContractsInfo.Version();
    }
}
