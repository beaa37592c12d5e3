// Stand-in for Xceed's NameFilter: takes the items of one name (case ignored) within its scope.
using System;

namespace Xceed.FileSystem
{
    public class NameFilter
    {
        private readonly string name;

        public NameFilter(string name, FilterScope scope)
        {
            this.name = name;
        }

        public bool IsMatch(string itemName)
        {
            return string.Equals(itemName, this.name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
