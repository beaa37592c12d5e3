using System;
using System.Collections.Generic;
using Lanrovel.Engineering.ServiceDataUpload.Contracts.Model;

namespace Lanrovel.Engineering.ServiceDataUpload.Contracts.FunctionExtensions
{
    /// <summary>Logbook entries that a read gave; once the read is done, with the logbook (its columns and all entries).</summary>
    public class LogbookDataEventArgs : EventArgs
    {
        public LogbookDataEventArgs(IEnumerable<ILogbookItem> items, ILogbook logbook = null)
        {
            this.Items = new ReadOnlyCollection<ILogbookItem>(items);
            this.Logbook = logbook;
        }

        public ReadOnlyCollection<ILogbookItem> Items { get; }

        /// <summary>The logbook read; null while the read goes on.</summary>
        public ILogbook Logbook { get; }
    }
}
