namespace Lanrovel.Engineering.DataTransferManager.Contracts.Model
{
    /// <summary>The transfers that run together when the process is started.</summary>
    public interface ITransferProcess
    {
        ReadOnlyCollection<ITransfer> Transfers { get; }

        /// <summary>Whether every transfer of the process has succeeded.</summary>
        bool Successful { get; }
    }
}
