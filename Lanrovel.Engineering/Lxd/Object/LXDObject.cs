using System.Collections.Generic;
using System.Linq;

namespace Lanrovel.Engineering.Lxd.Object
{
    /// <summary>
    /// An object of a device: simple (its value at subindex 0 alone), a record of subindexes, or an
    /// array (a record whose description marks it so).
    /// </summary>
    public class LXDObject
    {
        private readonly ICollection<int> subIndexes;

        public LXDObject(int index, ICollection<int> subIndexes, bool isArray)
        {
            this.Index = index;
            this.subIndexes = subIndexes;
            this.IsArrayObject = isArray;
        }

        public int Index { get; }

        public bool IsSimpleObject => !this.IsArrayObject && this.subIndexes.All(subIndex => subIndex == 0);

        public bool IsRecordObject => !this.IsArrayObject && !this.IsSimpleObject;

        public bool IsArrayObject { get; }

        /// <summary>The entry at that subindex of a record, or null.</summary>
        public LXDObject GetRecordSubObject(int subIndex)
        {
            return this.IsRecordObject ? this.GetSubObject(subIndex) : null;
        }

        /// <summary>The element at that subindex of an array, or null.</summary>
        public LXDObject GetArraySubObject(int subIndex)
        {
            return this.IsArrayObject ? this.GetSubObject(subIndex) : null;
        }

        private LXDObject GetSubObject(int subIndex)
        {
            return this.subIndexes.Contains(subIndex) ? new LXDObject(this.Index, new[] { subIndex }, false) : null;
        }
    }
}
