using System;
using System.Collections.Generic;
using Lanrovel.Engineering.Lxd.Object;

namespace Lanrovel.Engineering.Lxd.Common
{
    /// <summary>The type and software version a description is for.</summary>
    public class LXDLanrovelSoftwareIdentification
    {
        public LXDLanrovelSoftwareIdentification(string encodedType, Version typedVersion, IEnumerable<LXDObjectValuePattern> objectValuePatterns)
        {
            this.EncodedType = encodedType;
            this.TypedVersion = typedVersion;
            this.ObjectValuePatterns = objectValuePatterns;
        }

        public string EncodedType { get; }

        public Version TypedVersion { get; }

        /// <summary>The object values that devices of this type show (e.g. which options they have).</summary>
        public IEnumerable<LXDObjectValuePattern> ObjectValuePatterns { get; }
    }
}
