namespace Soltano.Driver.Contracts
{
    /// <summary> The data types of parameter values under the names of the simulation; each is the VT type of VTTypes. </summary>
    public enum DataType : ushort
    {
        BYTE = VTTypes.INT8,
        INTEGER = VTTypes.INT16,
        DOUBLEINTEGER = VTTypes.INT32,
        INTEGER64 = VTTypes.INT64,
        UNSIGNED8 = VTTypes.UINT8,
        UNSIGNED16 = VTTypes.UINT16,
        UNSIGNED32 = VTTypes.UINT32,
        UNSIGNED64 = VTTypes.UINT64,
        BIT = VTTypes.BOOLEAN,
        REAL32 = VTTypes.FLOAT32,
        REAL64 = VTTypes.FLOAT64,
        OSTRING = VTTypes.OCTET_STRING,
        VSTRING = VTTypes.VISIBLE_STRING,
    }
}
