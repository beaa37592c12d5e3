/*
 * Reads and writes device items by code through an open connection of the device items. A missing
 * connection gives a result with a not-connected error message and nothing is sent.
 */
using System.Globalization;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Implementations.ConnectionManager;
using Lanrovel.Model.Device;
using Microsoft.Practices.Unity;

namespace Lanrovel.Implementations.Parameter
{
    /// <summary>Reads and writes codes of a connected device in the data type asked for.</summary>
    internal sealed class ParameterCommunication : IParameterCommunication
    {
        [Dependency]
        public DeviceItems Items { get; set; }

        /// <summary>
        /// Without an open connection nothing is sent and the result is false with the
        /// not-connected message.
        /// </summary>
        public IResult<ParameterId, bool> WriteByte(IDevice device, CodeId codeId, byte value)
        {
            IConnection connection = this.Items.GetOpenConnection(device);
            return connection == null
                ? new Result<ParameterId, bool>(codeId, false, NotConnected(codeId))
                : this.Items.Write(connection, codeId, ItemDataType.Byte, value);
        }

        public IResult<ParameterId, byte[]> ReadByteArray(IDevice device, CodeId codeId)
        {
            IConnection connection = this.Items.GetOpenConnection(device);
            IResult<ParameterId, object> read = connection == null ? null : this.Items.Read(connection, codeId, ItemDataType.ArrayOfByte);
            // The value is null when not connected or when the read result is not a byte array;
            // when connected, the error is the read's own error object.
            return new Result<ParameterId, byte[]>(codeId, read?.ResultObject as byte[], connection == null ? NotConnected(codeId) : read.ErrorObject);
        }

        private static string NotConnected(ParameterId parameterId)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}: the device is not connected", parameterId);
        }
    }
}
