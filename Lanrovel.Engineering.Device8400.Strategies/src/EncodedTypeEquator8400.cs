using System;
using System.Collections.Generic;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Device8400.Strategies
{
    /// <summary>
    /// Tells the variants of the 8400 family by the encoded types of their descriptions: E84AFGB
    /// BaseLine, E84AFGS StateLine, E84AFGH HighLine, E84AFGT TopLine, E84DFGV Motec, E84DFY a Motec
    /// OEM (a fieldbus unit: the device is its own communication module), E84DFGE/E84DFGS/E84DFGH
    /// Protec EMS/StateLine/HighLine. A Motec module E84DGFC + bus letter has ".J." where it is the
    /// safety version (E84DGFCT.J.: EtherCAT with safety); E84DGDV + E/S/X are the Easy, Standard and
    /// Extension terminals. A null type is of no variant.
    /// </summary>
    public static class EncodedTypeEquator8400
    {
        private const string MotecFieldbusModule = "E84DGFC";
        private const string MotecTerminalModule = "E84DGDV";
        private const string MotecOem = "E84DFY";

        private static readonly Dictionary<char, Tuple<MotecDeviceModule, MotecDeviceModule>> MotecFieldbuses = new Dictionary<char, Tuple<MotecDeviceModule, MotecDeviceModule>>
        {
            { 'A', Tuple.Create(MotecDeviceModule.Asi, MotecDeviceModule.AsiSafety) },
            { 'C', Tuple.Create(MotecDeviceModule.Can, MotecDeviceModule.CanSafety) },
            { 'T', Tuple.Create(MotecDeviceModule.EtherCat, MotecDeviceModule.EtherCatSafety) },
            { 'G', Tuple.Create(MotecDeviceModule.EtherNet, MotecDeviceModule.EtherNetSafety) },
            { 'P', Tuple.Create(MotecDeviceModule.Profibus, MotecDeviceModule.ProfibusSafety) },
            { 'R', Tuple.Create(MotecDeviceModule.Profinet, MotecDeviceModule.ProfinetSafety) },
            { 'E', Tuple.Create(MotecDeviceModule.PowerLink, MotecDeviceModule.PowerLinkSafety) },
            { 'F', Tuple.Create(MotecDeviceModule.MotecTcpIp, MotecDeviceModule.MotecTcpIpSafety) },
        };

        private static readonly Dictionary<string, MotecDeviceModule> MotecOemFieldbuses = new Dictionary<string, MotecDeviceModule>
        {
            { "EO", MotecDeviceModule.EtherNet }, { "PM", MotecDeviceModule.Profibus }, { "ER", MotecDeviceModule.Profinet },
        };

        private static readonly Dictionary<char, MotecDeviceModule> MotecTerminals = new Dictionary<char, MotecDeviceModule>
        {
            { 'E', MotecDeviceModule.EasyTerminal }, { 'S', MotecDeviceModule.StandardTerminal }, { 'X', MotecDeviceModule.ExtensionTerminal },
        };

        public static bool Is8400BL(string encodedType) => Starts(encodedType, "E84AFGB");

        public static bool Is8400SL(string encodedType) => Starts(encodedType, "E84AFGS");

        public static bool Is8400HL(string encodedType) => Starts(encodedType, "E84AFGH");

        public static bool Is8400TL(string encodedType) => Starts(encodedType, "E84AFGT");

        public static bool Is8400Motec(string encodedType) => Starts(encodedType, "E84DFGV") || Starts(encodedType, MotecOem);

        public static bool Is8400ProtecEms(string encodedType) => Starts(encodedType, "E84DFGE");

        public static bool Is8400ProtecSL(string encodedType) => Starts(encodedType, "E84DFGS");

        public static bool Is8400ProtecHL(string encodedType) => Starts(encodedType, "E84DFGH");

        public static bool Is8400Protec(string encodedType) => Is8400ProtecEms(encodedType) || Is8400ProtecSL(encodedType) || Is8400ProtecHL(encodedType);

        public static bool Is8400Motec(IDevice device) => Is8400Motec(GetEncodedType(device));

        public static bool Is8400MotecOem(IDevice device) => Starts(GetEncodedType(device), MotecOem);

        /// <summary>Whether the device is of any variant of the 8400 family.</summary>
        public static bool Is8400(IDevice device)
        {
            string encodedType = GetEncodedType(device);
            return Is8400BL(encodedType) || Is8400SL(encodedType) || Is8400HL(encodedType) || Is8400TL(encodedType) || Is8400Motec(encodedType) || Is8400Protec(encodedType);
        }

        /// <summary>The encoded type of a Motec OEM's built-in module, which is the device's own; null for other devices.</summary>
        public static string GetDeviceModuleEncodedTypeForMotecOem(IDevice device)
        {
            return Is8400MotecOem(device) ? GetEncodedType(device) : null;
        }

        /// <summary>The Motec module of the encoded type (a plugged module or a Motec OEM); None where it is none of them.</summary>
        public static MotecDeviceModule GetDeviceModuleForMotec(string encodedModuleType)
        {
            if (Starts(encodedModuleType, MotecFieldbusModule) && encodedModuleType.Length > MotecFieldbusModule.Length
                && MotecFieldbuses.TryGetValue(encodedModuleType[MotecFieldbusModule.Length], out Tuple<MotecDeviceModule, MotecDeviceModule> bus))
            {
                return encodedModuleType.IndexOf(".J.", StringComparison.Ordinal) > 0 ? bus.Item2 : bus.Item1;
            }

            if (Starts(encodedModuleType, MotecOem) && encodedModuleType.Length >= MotecOem.Length + 2
                && MotecOemFieldbuses.TryGetValue(encodedModuleType.Substring(encodedModuleType.Length - 2), out MotecDeviceModule oem))
            {
                return oem;
            }

            if (Starts(encodedModuleType, MotecTerminalModule) && encodedModuleType.Length > MotecTerminalModule.Length
                && MotecTerminals.TryGetValue(encodedModuleType[MotecTerminalModule.Length], out MotecDeviceModule terminal))
            {
                return terminal;
            }

            return MotecDeviceModule.None;
        }

        private static string GetEncodedType(IDevice device)
        {
            return device == null ? null : SystemManager.GetService<IDescriptionManager>()?.GetDescription(device)?.Identity.EncodedType;
        }

        private static bool Starts(string encodedType, string prefix)
        {
            return encodedType != null && encodedType.StartsWith(prefix, StringComparison.Ordinal);
        }
    }
}
