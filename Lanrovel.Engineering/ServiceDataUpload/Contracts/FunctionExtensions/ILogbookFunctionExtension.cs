using System;
using Engineering.ComponentModel.FunctionStrategies;

namespace Lanrovel.Engineering.ServiceDataUpload.Contracts.FunctionExtensions
{
    /// <summary>Reads the logbook of the context device in the background and hands out its entries.</summary>
    public interface ILogbookFunctionExtension : IFunctionStrategy
    {
        object Context { get; set; }

        /// <summary>Raised once the read is done, with all entries.</summary>
        event EventHandler<LogbookDataEventArgs> LogbookEntriesReady;

        /// <summary>Raised for entries as they are read.</summary>
        event EventHandler<LogbookDataEventArgs> LogbookEntriesAdded;

        event EventHandler LogbookAborted;

        /// <summary>Starts reading; the entries come with the events.</summary>
        void ReadLogbookEntries();

        void Abort();
    }
}
