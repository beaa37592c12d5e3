/*
 * Argument of ConfigureDevice: the channel handle and the key-value configuration for the device.
 */
using System;
using System.Collections.Generic;

namespace Soltano.Service.Contracts
{
    [Serializable]
    public class ConfigureDeviceRequest : ClientRequest
    {
        public uint HandleChannel { get; set; }
        public Dictionary<string, object> ConfigData { get; set; }
    }
}
