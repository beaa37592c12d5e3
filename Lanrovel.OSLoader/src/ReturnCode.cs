namespace Lanrovel.OSLoader
{
    /// <summary>
    /// Results of a firmware check or download; a batch run ends with one as its exit code. The
    /// numbers stay clear of the command line's own codes 0 to 6.
    /// </summary>
    internal enum ReturnCode
    {
        NoError = 0,

        /// <summary>The firmware type is unknown, or the device's hardware platform does not fit.</summary>
        FtUnknown = 10,

        /// <summary>The device does not match the firmware.</summary>
        GeneralReplaceFailed = 11,

        FtpConnectionLost = 20,
        OpcUaConnectionLost = 21,
        SftpConnectionLost = 22,
        SoltanoEthernetConnectionLost = 23,
        UsbConnectionLost = 24,
    }
}
