using System.Collections.Generic;

namespace LanrovelXmlDocument
{
    /// <summary>The error numbers of a device type and their texts.</summary>
    public class LXDErrorList
    {
        public LXDErrorList(IEnumerable<LXDError> errors)
        {
            this.Errors = errors;
        }

        public IEnumerable<LXDError> Errors { get; }
    }
}
