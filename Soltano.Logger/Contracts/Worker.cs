namespace Soltano.Logger.Contracts
{
    /// <summary> The operation of the service worker a log line belongs to. </summary>
    public enum Worker
    {
        ClientPing,
        CloseChannel,
        CloseConnection,
        Connection,
        EnumInterface,
        GetDrivers,
        MonAdd,
        MonGetState,
        MonGroupClose,
        MonGroupCreate,
        MonRemove,
        MonSetRefreshRate,
        MonSetState,
        MonUpds,
        OpenChannel,
        Read,
        RegClient,
        Scan,
        Ssettings,
        UnregClient,
        Write,
    }
}
