namespace Soltano.Logger.Contracts
{
    /// <summary> The operation of the WCF front end a log line belongs to. </summary>
    public enum WCFO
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
        Setting,
        UnregClient,
        Write,
    }
}
