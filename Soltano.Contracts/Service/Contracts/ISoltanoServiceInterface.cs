namespace Soltano.Service.Contracts
{
    /// <summary> The service object its host serves on both contracts; the worker asks it for message sizes. </summary>
    public interface ISoltanoServiceInterface : ISoltanoService, ISoltanoServiceDebug
    {
        void OnStart(string port);
        void OnStop();

        /// <summary> the size of data in the binding's encoding </summary>
        long GetMessageSize(object data);
    }
}
