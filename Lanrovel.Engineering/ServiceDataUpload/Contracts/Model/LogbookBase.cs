/*
 * Keeps logbook items in a list guarded by a lock on that list, so AddItem and Items may be called
 * from different threads. Items returns a snapshot copy, so later additions do not change a
 * collection already handed out. Columns is empty unless a subclass overrides it, and the ILogbook
 * view wraps whatever the override returns.
 */
namespace Lanrovel.Engineering.ServiceDataUpload.Contracts.Model
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>The entries of a logbook in the order they were added; a device family's logbook gives its columns.</summary>
    public abstract class LogbookBase : ILogbook
    {
        private readonly List<ILogbookItem> items = new List<ILogbookItem>();

        public virtual ReadOnlyCollection<LogbookColumn> Columns => new ReadOnlyCollection<LogbookColumn>(new List<LogbookColumn>());

        public virtual ReadOnlyCollection<ILogbookItem> Items
        {
            get
            {
                lock (this.items)
                {
                    return new ReadOnlyCollection<ILogbookItem>(this.items.ToArray());
                }
            }
        }

        Engineering.ReadOnlyCollection<LogbookColumn> ILogbook.Columns => new Engineering.ReadOnlyCollection<LogbookColumn>(this.Columns);

        public void AddItem(ILogbookItem item)
        {
            lock (this.items)
            {
                this.items.Add(item);
            }
        }
    }
}
