/*
 * Reads single identification objects of the device at a connection through DeviceItems, as a
 * string or an unsigned integer, and keeps the read's error object beside the value.
 */
using System;
using System.Globalization;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Device.Contracts.Services.Identification;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Implementations.ConnectionManager;
using Microsoft.Practices.Unity;

namespace Lanrovel.Implementations.Device
{
    /// <summary>Reads objects of the device at a connection through the communication.</summary>
    internal sealed class OnlineIdentification : IOnlineIdentification
    {
        [Dependency]
        public DeviceItems Items { get; set; }

        public IResult<ParameterId, string> ReadString(IConnection connection, IndexId indexId)
        {
            IResult<ParameterId, object> read = this.Items.Read(connection, indexId, ItemDataType.String);
            // The cast expects the read object to be a string or null; on error the result still
            // carries whatever object the read gave.
            return new Result<ParameterId, string>(indexId, (string)read.ResultObject, read.ErrorObject);
        }

        public IResult<ParameterId, uint> ReadUInt(IConnection connection, IndexId indexId)
        {
            IResult<ParameterId, object> read = this.Items.Read(connection, indexId, ItemDataType.UInt);
            // On error the value is 0 and no conversion runs; otherwise any convertible value,
            // such as a boxed int 5, becomes 5u.
            return new Result<ParameterId, uint>(indexId, read.HasError ? 0u : Convert.ToUInt32(read.ResultObject, CultureInfo.InvariantCulture), read.ErrorObject);
        }
    }
}
