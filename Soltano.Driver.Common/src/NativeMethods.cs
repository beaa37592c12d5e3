using System.Runtime.InteropServices;

namespace Soltano.Driver.Common
{
    /// <summary>
    /// These are P/Invoke declarations for the Windows IP helper library.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        ///   Determines the Physical (MAC) address for the specified IP Address.
        /// </summary>
        /// <param name="destIp">Destination IP Address</param>
        /// <param name="srcIp">Source IP Address - 0 (zero) or Any IPAddress</param>
        /// <param name="pMacAddr">PhysicalAddress of IP</param>
        /// <param name="phyAddrLen">PhysicalAddress Length</param>
        /// <returns>Zero if operation was succesful.</returns>
        [DllImport("iphlpapi.dll", EntryPoint = "SendARP", ExactSpelling = true)]
        public static extern int SendARP(int destIp, int srcIp, byte[] pMacAddr, ref int phyAddrLen);
    }
}
