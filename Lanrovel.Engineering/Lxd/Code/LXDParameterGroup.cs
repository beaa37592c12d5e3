/*
 * Gives a name to a list of LXDCodeRef entries. The list is stored as passed, not copied, so later
 * changes made by the caller show through Codes.
 */
using System.Collections.Generic;

namespace Lanrovel.Engineering.Lxd.Code
{
    /// <summary>A named group of codes, e.g. "MotorParameters".</summary>
    public class LXDParameterGroup
    {
        public LXDParameterGroup(string name, List<LXDCodeRef> codes)
        {
            this.Name = name;
            this.Codes = codes;
        }

        public string Name { get; }

        public List<LXDCodeRef> Codes { get; }
    }
}
