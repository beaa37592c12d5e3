/*
 * Indexes a description's parameter groups by name so that lookups by the exact, case-sensitive
 * name go through a dictionary.
 */
using System.Collections.Generic;
using Lanrovel.Engineering.Lxd.Code;

namespace Lanrovel.Engineering.Lxd.Common
{
    /// <summary>The named parameter groups of a description.</summary>
    public class LXDParameterGroupList
    {
        private readonly Dictionary<string, LXDParameterGroup> groups = new Dictionary<string, LXDParameterGroup>();

        public LXDParameterGroupList(IEnumerable<LXDParameterGroup> groups)
        {
            foreach (LXDParameterGroup group in groups)
            {
                // Assigning through the indexer instead of Add makes a later group with a
                // duplicate name replace the earlier one rather than throw.
                this.groups[group.Name] = group;
            }
        }

        /// <summary>The group of that exact name, or null.</summary>
        public LXDParameterGroup GetParameterGroup(string name)
        {
            return this.groups.TryGetValue(name, out LXDParameterGroup group) ? group : null;
        }
    }
}
