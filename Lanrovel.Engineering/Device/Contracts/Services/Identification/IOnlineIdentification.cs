using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Model;

namespace Lanrovel.Engineering.Device.Contracts.Services.Identification
{
    /// <summary>Reads identification objects of the device at a connection, before a device of the project exists for it.</summary>
    public interface IOnlineIdentification
    {
        IResult<ParameterId, string> ReadString(IConnection connection, IndexId indexId);

        IResult<ParameterId, uint> ReadUInt(IConnection connection, IndexId indexId);
    }
}
