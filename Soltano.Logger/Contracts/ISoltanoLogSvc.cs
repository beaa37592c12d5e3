namespace Soltano.Logger.Contracts
{
    /// <summary> The log's header: the binaries in use and their versions. </summary>
    public interface ISoltanoLogSvc
    {
        /// <param name="action">"add" lists the binary, "remove" takes every entry of name off</param>
        void LogHeaderBinaryList(string action, string name, string version);
    }
}
