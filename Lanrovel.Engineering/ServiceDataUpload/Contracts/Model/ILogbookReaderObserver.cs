namespace Lanrovel.Engineering.ServiceDataUpload.Contracts.Model
{
    /// <summary>Follows a logbook read: its states, each entry read and the progress.</summary>
    public interface ILogbookReaderObserver
    {
        void OnStateChanged(LogbookReaderState state, object data, object error);

        void OnItemRead(ILogbookItem item);

        void OnProgressChanged(int maximum, int current);
    }
}
