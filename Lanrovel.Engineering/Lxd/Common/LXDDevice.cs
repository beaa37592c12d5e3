using Lanrovel.Engineering.Lxd.Object;
using LanrovelXmlDocument;

namespace Lanrovel.Engineering.Lxd.Common
{
    /// <summary>The description of a device type (or of a module type, which has the same parts).</summary>
    public class LXDDevice : LXDDeviceModuleBase
    {
        public LXDDevice(LXDIdentity identity, LXDErrorList errorList, LXDObjectList objectList, LXDParameterGroupList parameterGroupList)
            : base(parameterGroupList)
        {
            this.Identity = identity;
            this.ErrorList = errorList;
            this.ObjectList = objectList;
        }

        public LXDIdentity Identity { get; }

        /// <summary>The device's error numbers and their texts.</summary>
        public LXDErrorList ErrorList { get; }

        /// <summary>The objects (parameters by index) of the device.</summary>
        public LXDObjectList ObjectList { get; }
    }
}
