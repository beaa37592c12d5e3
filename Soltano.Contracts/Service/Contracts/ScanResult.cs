/*
 * Answers Scan with the connections found. FromDriverResult wraps the driver result's state and
 * takes over its list itself rather than a copy, so a change to either shows in both; error
 * constructors leave an empty list.
 */
using System;
using System.Collections.Generic;
using Soltano.Driver.Contracts;

namespace Soltano.Service.Contracts
{
    /// <summary> The connections a driver's scan found. </summary>
    [Serializable]
    public class ScanResult : ServerResult
    {
        public ScanResult(Error error) : base(error) { }

        public ScanResult(ServerResult result) : base(result) { }

        public List<string> AvailableConnections { get; private set; } = new List<string>();

        public static ScanResult FromDriverResult(DrvScanResult result)
            => new ScanResult(new ServerResult(result)) { AvailableConnections = result.AvailableConnections };
    }
}
