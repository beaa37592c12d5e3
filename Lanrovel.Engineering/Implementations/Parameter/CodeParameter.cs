/*
 * A device parameter whose Code comes from its CodeId; because of the cast it must only be built
 * for definitions with a code id, as the parameter manager does.
 */
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Implementations.Device;
using Lanrovel.Model.Device;

namespace Lanrovel.Implementations.Parameter
{
    /// <summary>A parameter that the device description gives by code.</summary>
    internal sealed class CodeParameter : DeviceParameter, ICodeParameter
    {
        public CodeParameter(IDevice device, ParameterDefinition definition)
            : base(device, definition)
        {
        }

        public int Code => ((CodeId)this.Id).Code;
    }
}
