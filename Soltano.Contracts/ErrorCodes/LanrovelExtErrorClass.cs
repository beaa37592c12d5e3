namespace Soltano.ErrorCodes
{
    /// <summary> The class (origin) of an error code. </summary>
    public enum LanrovelExtErrorClass : uint
    {
        Soltano = 0x1000,
        System,
        OperatingSystem,
        Exception,
        NotConnectedMask,
        Contravent,
        EcCrossTraffic,
        Plugin3,
        Idpp,
        ErrorPcTransferError,
        ECE_UNKNOWN_EXC,
    }
}
