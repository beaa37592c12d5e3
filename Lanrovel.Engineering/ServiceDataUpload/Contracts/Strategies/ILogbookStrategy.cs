using Lanrovel.Engineering.Device.Contracts.Strategies;
using Lanrovel.Engineering.ServiceDataUpload.Contracts.Model;

namespace Lanrovel.Engineering.ServiceDataUpload.Contracts.Strategies
{
    /// <summary>Reads and deletes the error logbook of the device, the way its family keeps it.</summary>
    public interface ILogbookStrategy : IDeviceStrategy
    {
        /// <summary>Reads the entries, telling the observer of each; returns those read, also when the read ends early.</summary>
        ILogbook Read(ILogbookReaderObserver subscriber);

        /// <summary>Ends a running read; may be called from another thread.</summary>
        void Abort();

        ILogbookItem ConvertToLogbookItem(object data);

        bool CanDeleteLogbook { get; }

        IResult<bool> DeleteLogbook();
    }
}
