using System.Collections.Generic;
using System.Linq;

namespace Lanrovel.Engineering
{
    /// <summary>
    /// Read-only snapshot of any sequence, such as a list of a derived element type.
    /// </summary>
    public class ReadOnlyCollection<T> : System.Collections.ObjectModel.ReadOnlyCollection<T>, IReadOnlyCollection<T>
    {
        public ReadOnlyCollection(IEnumerable<T> items)
            : base(items.ToList())
        {
        }

        public T[] ToArray()
        {
            T[] items = new T[this.Count];
            this.CopyTo(items, 0);
            return items;
        }
    }
}
