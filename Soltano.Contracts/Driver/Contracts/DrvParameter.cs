namespace Soltano.Driver.Contracts
{
    /// <summary> A parameter of a device on a connection; DataType is its VT type (VTTypes). </summary>
    public class DrvParameter
    {
        public DrvParameter(string connection, uint handleConnection, ushort index, byte subIndex, ushort dataType)
        {
            Connection = connection;
            HandleConnection = handleConnection;
            Index = index;
            SubIndex = subIndex;
            DataType = dataType;
        }

        public string Connection { get; }
        public uint HandleConnection { get; }
        public ushort Index { get; }
        public byte SubIndex { get; }
        public ushort DataType { get; }

        /// <summary> the parameter on its device, e.g. "pari4096s0d3" </summary>
        public string ParamId => $"pari{Index}s{SubIndex}d{DataType}";

        /// <summary> connection and parameter, e.g. "192.168.0.5:9410/pari4096s0d3" </summary>
        public string Id => $"{Connection}/{ParamId}";

        public override string ToString() => Id;
    }
}
