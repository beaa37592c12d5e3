using Iodd.Abstractions.VariableDescription;

namespace Lanrovel.Engineering.IoLink.Contracts.Model
{
    /// <summary>A value for a variable of an IO-Link device, as the device takes it (bytes).</summary>
    public class IoLinkParameterValue
    {
        public IoLinkParameterValue(Variable parameter, byte[] value)
        {
            this.Parameter = parameter;
            this.Value = value;
        }

        public Variable Parameter { get; }

        public byte[] Value { get; }
    }
}
