using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Parameter.Contracts.Services
{
    /// <summary>Reads and writes device codes directly, in a given data type, whatever the description says.</summary>
    public interface IParameterCommunication
    {
        IResult<ParameterId, bool> WriteByte(IDevice device, CodeId codeId, byte value);

        IResult<ParameterId, byte[]> ReadByteArray(IDevice device, CodeId codeId);
    }
}
