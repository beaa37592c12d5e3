/*
 * Numbers the boot-loader faults starting at 1, each later member taking the next value.
 */
namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>Faults of the 8400 boot-loader protocol; the protocol reports them negated.</summary>
    internal enum LoaderErrorTypeT
    {
        /// <summary>
        /// Members are numbered by position, so inserting or reordering one changes the values of
        /// all members after it.
        /// </summary>
        Cimr8400Bu3C8400StatusComSendMr8400Ok = 1,
        Cimr8400Bu3C8400StatusComCheckCuMr8400Ok,
        Cimr8400Bu3C8400StatusComSendCuMr8400Ok,
        Cimr8400Bu3C8400NackInsteadOfValidResponseMr8400Ok,
        Cimr8400Bu3C8400GetDeviceDataMr8400Ok,
        Cimr8400Bu3C8400DownloadDataParameterMr8400Ok,
        Cimr8400Bu3C8400DownloadDataCommandMr8400Ok,
        Cimr8400Bu3C8400DownloadFirmwareMr8400Ok,
        Cimr8400Bu3C8400ClearIntFlashMr8400Ok,
        Cimr8400Bu3C8400ClearExtFlashMr8400Ok,
    }
}
