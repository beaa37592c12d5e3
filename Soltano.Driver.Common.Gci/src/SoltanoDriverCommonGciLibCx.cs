namespace Soltano.Driver.Common.Gci
{
    /// <summary> Keys the GCI drivers share. </summary>
    public static class SoltanoDriverCommonGciLibCx
    {
        /// <summary> the key of a device's MAC address in an extended scan result (EsdcpConfigKeys.Get("MAC")) </summary>
        public const string MACADDRESS = "MacAddress";
    }
}
