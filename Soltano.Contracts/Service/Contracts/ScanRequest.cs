/*
 * Argument of Scan and ScanExtended: the channel handle and configuration text for the driver.
 */
using System;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class ScanRequest : ClientRequest
    {
        public uint HandleChannel { get; set; }
        public string ConfigData { get; set; }
    }
}
