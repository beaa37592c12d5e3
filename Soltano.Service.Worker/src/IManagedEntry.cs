namespace Soltano.Service.Worker
{
    /// <summary>
    /// Entry of a ManagedDictionary, which provides a unique handle for each managed entry
    /// </summary>
    public interface IManagedEntry
    {
        /// <summary>
        /// The managed handle that is set by the ManagedDictionary.
        /// </summary>
        uint Handle { get; }

        /// <summary>
        /// The ManagedDictionary calls this to assign the entry its unique handle.
        /// </summary>
        void SetHandle(uint handle);
    }
}
