namespace Soltano.Protocol.Esdcp
{
    /// <summary> ESDCP commands (byte 0 of a frame) </summary>
    public enum EsdcpCmd : byte
    {
        Discover = 1,
        Identity = 2,
        ConfigSet = 3,
        /// <summary> the device took the configuration; 6 when it refuses it </summary>
        ConfigResp = 5,
    }
}
