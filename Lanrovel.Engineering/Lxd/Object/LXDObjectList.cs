using System.Collections.Generic;
using System.Linq;

namespace Lanrovel.Engineering.Lxd.Object
{
    /// <summary>The objects of a description, by index.</summary>
    public class LXDObjectList
    {
        public LXDObjectList(IEnumerable<LXDObject> objects)
        {
            this.Objects = objects.ToList();
        }

        public IList<LXDObject> Objects { get; }

        /// <summary>The object at that index, or null.</summary>
        public LXDObject GetObject(int index)
        {
            return this.Objects.FirstOrDefault(entry => entry.Index == index);
        }
    }
}
