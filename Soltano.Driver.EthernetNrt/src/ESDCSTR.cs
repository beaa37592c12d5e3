namespace Soltano.Driver.EthernetNrt
{
    /// <summary> Keys of the Ethernet driver's configuration (Soltano.Driver.Ethernet.xml), as the other drivers and DriverCommon read them. </summary>
    public static class ESDCSTR
    {
        public const string VERIFY_BY_MAC = "VerifyByMac";
        public const string SCAN_TIMEOUT = "ScanTimeout";
        public const string ESDCP_CONFIGURE_TIMEOUT = "EsdcpConfigureTimeout";
        /// <summary> comma-separated prefixes of the device types a scan reports </summary>
        public const string SCANABLE_TYPES = "ScanableTypes";
        public const string TX_TIMEOUT = "TxTimeout";
        public const string RX_TIMEOUT = "RxTimeout";
        public const string RX_TIMEOUT_GCI = "RxTimeoutGCI";
        public const string BLACKLISTCYCLE = "BlacklistCycle";
        public const string CONNECT_TIMEOUT = "ConnectTimeout";
        public const string DISCONNECT_TIMEOUT = "DisconnectTimeout";
        public const string MONITORING_REFRESH_CYCLE = "MonitoringRefreshCycle";
        public const string USE_GCI_KEEP_ALIVE = "UseGciKeepAlive";
        public const string GCI_KEEP_ALIVE_CYCLE = "GciKeepAliveCycle";
    }
}
