/*
 * Keeps for each connection, in a weak table, the item definitions made so far, keyed by index,
 * subindex and data type, and reuses them. Read and Write first get a definition through Define,
 * then call the communication with the connection's channel, and return a Result on the parameter
 * id whose error text begins with that id. DeviceConnections calls Forget when it closes a
 * connection, and GetOpenConnection asks the connection manager.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Services;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Implementations.ConnectionManager
{
    /// <summary>
    /// Reads and writes values of devices through the communication, by code (the adapter maps it
    /// to its index) or by index; each connection defines an address and data type once.
    /// </summary>
    internal sealed class DeviceItems
    {
        /// <summary>
        /// Maps .NET types to item data types; ItemDataTypeOf throws KeyNotFoundException for a
        /// type not listed, e.g. decimal.
        /// </summary>
        private static readonly Dictionary<Type, ItemDataType> ItemDataTypes = new Dictionary<Type, ItemDataType>
        {
            { typeof(byte), ItemDataType.Byte }, { typeof(sbyte), ItemDataType.SByte }, { typeof(short), ItemDataType.Short },
            { typeof(ushort), ItemDataType.UShort }, { typeof(int), ItemDataType.Int }, { typeof(uint), ItemDataType.UInt },
            { typeof(long), ItemDataType.Long }, { typeof(ulong), ItemDataType.ULong }, { typeof(float), ItemDataType.Float },
            { typeof(double), ItemDataType.Double }, { typeof(bool), ItemDataType.Bool }, { typeof(char), ItemDataType.Char },
            { typeof(string), ItemDataType.String }, { typeof(DateTime), ItemDataType.DateTime },
        };

        /// <summary>
        /// Weak on the connection, so the definitions go when the connection is collected; the data
        /// type in the key lets one address hold a separate definition for each type.
        /// </summary>
        private readonly ConditionalWeakTable<IConnection, Dictionary<(int, int, ItemDataType), IItemDefinition>> definitions =
            new ConditionalWeakTable<IConnection, Dictionary<(int, int, ItemDataType), IItemDefinition>>();

        /// <summary>
        /// Unity sets both properties when it resolves the class.
        /// </summary>
        [Microsoft.Practices.Unity.Dependency]
        public ICommunication Communication { get; set; }

        [Microsoft.Practices.Unity.Dependency]
        public IConnectionManager ConnectionManager { get; set; }

        /// <summary>The communication's data type of values of a .NET type.</summary>
        public static ItemDataType ItemDataTypeOf(Type type)
        {
            return ItemDataTypes[type];
        }

        /// <summary>The device's connection where it is open; null where the device is offline.</summary>
        public IConnection GetOpenConnection(IDevice device)
        {
            IConnection connection = this.ConnectionManager.GetConnection(device);
            // A known but closed connection also gives null.
            return connection != null && connection.IsOpen ? connection : null;
        }

        public IResult<ParameterId, object> Read(IConnection connection, ParameterId parameterId, ItemDataType itemDataType)
        {
            IResult<IConnection, IItemDefinition> definition = this.Define(connection, parameterId, itemDataType);
            // A failed definition skips the read; the result object is then null and the error is
            // the definition's.
            IResult<IItemDefinition, object> read = definition.HasError ? null : this.Communication.Read(connection.Channel, definition.ResultObject);
            // The definition's error comes first, then the read's; with neither, the error text is
            // null.
            return new Result<ParameterId, object>(parameterId, read?.ResultObject, Error(parameterId, definition.ErrorObject ?? read?.ErrorObject));
        }

        public IResult<ParameterId, bool> Write(IConnection connection, ParameterId parameterId, ItemDataType itemDataType, object value)
        {
            IResult<IConnection, IItemDefinition> definition = this.Define(connection, parameterId, itemDataType);
            IResult<IItemDefinition, bool> written = definition.HasError ? null : this.Communication.Write(connection.Channel, definition.ResultObject, value);
            // Success needs no definition error, no write error and a true result; a false result
            // with no error becomes the text "not written".
            object error = definition.ErrorObject ?? written.ErrorObject ?? (written.ResultObject ? null : "not written");
            return new Result<ParameterId, bool>(parameterId, error == null, Error(parameterId, error));
        }

        /// <summary>Drops the definitions made on the connection: a closed connection takes them with it.</summary>
        public void Forget(IConnection connection)
        {
            // The next Define on this connection starts with an empty dictionary and makes its
            // definitions again.
            this.definitions.Remove(connection);
        }

        private static string Error(ParameterId parameterId, object error)
        {
            // An exception gives its Message and any other object its string form, after the
            // parameter id and a colon, e.g. an error "timeout" gives the id's text followed by ":
            // timeout".
            return error == null ? null : string.Format(CultureInfo.InvariantCulture, "{0}: {1}", parameterId, (error as Exception)?.Message ?? error);
        }

        private IResult<IConnection, IItemDefinition> Define(IConnection connection, ParameterId parameterId, ItemDataType itemDataType)
        {
            // GetOrCreateValue gives each connection its own dictionary on first use.
            Dictionary<(int, int, ItemDataType), IItemDefinition> defined = this.definitions.GetOrCreateValue(connection);
            var key = (parameterId.Index, parameterId.SubIndex, itemDataType);
            // The lock on that dictionary keeps two threads from creating the same definition
            // twice on one connection.
            lock (defined)
            {
                if (defined.TryGetValue(key, out IItemDefinition itemDefinition))
                {
                    return new Result<IConnection, IItemDefinition>(connection, itemDefinition);
                }

                // A CodeId is defined by code and any other id by index; the cache key uses Index
                // and SubIndex either way.
                IResult<IConnection, IItemDefinition> created = parameterId is CodeId codeId
                    ? this.Communication.CreateItemDefinitionByCode(connection, codeId.Code, codeId.SubCode, itemDataType)
                    : this.Communication.CreateItemDefinitionByIndex(connection, parameterId.Index, parameterId.SubIndex, itemDataType);
                // Failures are not stored, so the next call for the same key tries again.
                if (!created.HasError)
                {
                    defined[key] = created.ResultObject;
                }

                return created;
            }
        }
    }
}
