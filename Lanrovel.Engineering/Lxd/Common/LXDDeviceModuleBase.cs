namespace Lanrovel.Engineering.Lxd.Common
{
    /// <summary>What the description of a device and that of a module have in common.</summary>
    public class LXDDeviceModuleBase
    {
        public LXDDeviceModuleBase(LXDParameterGroupList parameterGroupList)
        {
            this.ParameterGroupList = parameterGroupList;
        }

        /// <summary>The named parameter groups; null when the description has none.</summary>
        public LXDParameterGroupList ParameterGroupList { get; }
    }
}
