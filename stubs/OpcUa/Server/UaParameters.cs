// Stand-in for the controller's OPC UA server (a device, not rebuilt): the parameter access of its
// Engineering Interface, a "Parameter" object over the parameter tables of devices that program their own
// firmware (stubs/FirmwareDevice), with the arguments the OPC UA adapter (Lanrovel.Adapters.Communication.OpcUa)
// calls it with. AddPariNode(index UInt16, subIndex Byte, dataType) of PM1's object reaches the controller's
// own table, ETC1's takes the device's address (String) first; dataType is the node id of an OPC UA built-in
// type (i=1 Boolean .. i=13 DateTime). Its output is the id of a variable of that type whose value is read
// from and written to the table (a value of another type is refused). DeletePariNode(node id) removes it.
using System;
using System.Collections.Generic;
using System.Globalization;
using FirmwareDevice;
using Opc.Ua;

namespace OpcUa.StandIn
{
    internal class UaParameters : UaNode
    {
        /// <summary>The .NET type of each OPC UA built-in type by its number.</summary>
        private static readonly Type[] BuiltInTypes = { null, typeof(bool), typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(string), typeof(DateTime) };

        public UaParameters(UaServer server, NodeId nodeId, string name, IDictionary<string, ProgrammingDevice> devices, bool addressed)
            : base(server, nodeId, name, FolderType)
        {
            AddMethod("AddPariNode", (o, a) =>
            {
                var first = addressed ? 1 : 0;
                if (!devices.TryGetValue(addressed ? (string)a[0] : string.Empty, out var device))
                {
                    throw new ServiceResultException(StatusCodes.BadNotFound);
                }
                var index = Convert.ToInt32(a[first]);
                var subIndex = Convert.ToInt32(a[first + 1]);
                var dataType = Convert.ToInt32(((NodeId)a[first + 2]).Identifier);
                var id = ChildId($"{(addressed ? device.Address + "_" : string.Empty)}{index}_{subIndex}_{dataType}");
                return new object[] { Server.Register(new UaParameter(Server, id, device, index, subIndex, BuiltInTypes[dataType])).NodeId };
            });
            AddMethod("DeletePariNode", (o, a) =>
            {
                if (!(Server.Find((NodeId)a[0]) is UaParameter))
                {
                    throw new ServiceResultException(StatusCodes.BadNodeIdUnknown);
                }
                Server.Unregister((NodeId)a[0]);
                return new object[0];
            });
        }
    }

    /// <summary>A parameter of a device's table as a variable of a data type.</summary>
    internal class UaParameter : UaNode
    {
        private readonly ProgrammingDevice device;
        private readonly int index;
        private readonly int subIndex;
        private readonly Type type;

        public UaParameter(UaServer server, NodeId nodeId, ProgrammingDevice device, int index, int subIndex, Type type)
            : base(server, nodeId, (string)nodeId.Identifier, VariableType)
        {
            this.device = device;
            this.index = index;
            this.subIndex = subIndex;
            this.type = type;
        }

        public override object Value
        {
            get => Convert.ChangeType(device.Read(index, subIndex), type, CultureInfo.InvariantCulture);
            set => device.Write(index, subIndex, value?.GetType() == type ? value : throw new ServiceResultException(StatusCodes.BadTypeMismatch));
        }
    }
}
