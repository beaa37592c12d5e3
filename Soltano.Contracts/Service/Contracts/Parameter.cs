using System;

namespace Soltano.Service.Contracts
{
    /// <summary> A parameter of the device of a connection; DataType is its VT type (VTTypes). </summary>
    [Serializable]
    public class Parameter
    {
        public uint HandleConnection { get; set; }
        public ushort Index { get; set; }
        public byte SubIndex { get; set; }
        public ushort DataType { get; set; }

        /// <summary> the parameter on its device, e.g. "pari4096s0d3" </summary>
        public string Id => $"pari{Index}s{SubIndex}d{DataType}";

        public override string ToString() => Id;
    }
}
