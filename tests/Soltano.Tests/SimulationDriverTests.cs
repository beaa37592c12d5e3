/*
 * Tests the simulation driver, which serves made-up devices without hardware. Nodes are either
 * numbered up to NodeCnt or listed in a CSV file, and the tests scan, connect, read, write and
 * disconnect them. Each test writes its XML configuration with both read delays at 0, then loads
 * and initialises the driver, and shuts it down at the end.
 */
using System.IO;
using System.Linq;
using Soltano.Driver.Contracts;
using Xunit;

namespace Soltano.Tests
{
    public class SimulationDriverTests
    {
        private const string Config = "Soltano.Driver.Simulation.xml";
        private const string NoDelays = "ReadDelayPerAccess=\"0\" ReadDelayPerParam=\"0\"";

        /// <summary>
        /// The same helper as for the Ethernet driver, but with the simulation's DataType codes.
        /// </summary>
        private static DrvParameter P(string connection, ushort index, byte subIndex, DataType type) => new DrvParameter(connection, 1, index, subIndex, (ushort)type);

        [Fact]
        public void NumberedNodes_AreScannedConnectedReadWrittenAndDisconnected()
        {
            Drivers.Configure(Config, $"ConfigByFile=\"0\" NodeCnt=\"3\" Simulate8400=\"1\" Simulate9400=\"1\" TypeByRandom=\"0\" {NoDelays}");
            var driver = Drivers.Load("Soltano.Driver.Simulation");
            Assert.True(driver.Initialize().Success);
            // NodeCnt 3 gives three connection names, numbered from 000 with three digits.
            Assert.Equal(new[] { "000", "001", "002" }, driver.Scan("").AvailableConnections);
            Assert.True(driver.Connect("000").Success);
            Assert.True(driver.Connect("001").Success);

            // Here node 000 identifies as an 8400 and node 001 as a 9400, each with fixed
            // identification texts; other objects get random values of their type.
            Assert.Equal("E84AFGHC", driver.ReadParameter(P("000", 24375, 0, DataType.VSTRING)).Value);
            Assert.Equal((ushort)6338, driver.ReadParameter(P("001", 24425, 0, DataType.UNSIGNED16)).Value);
            Assert.IsType<double>(driver.ReadParameter(P("001", 1, 0, DataType.REAL64)).Value);
            // These two objects of node 000 fail with different error codes instead of returning a
            // value.
            Assert.Equal(0xDDE1100Au, driver.ReadParameter(P("000", 4096, 0, DataType.DOUBLEINTEGER)).ErrorCode);
            Assert.Equal(0xDDE11008u, driver.ReadParameter(P("000", 0x2189, 0, DataType.DOUBLEINTEGER)).ErrorCode);

            var list = driver.ReadParameters(new[] { P("000", 24376, 0, DataType.VSTRING), P("001", 24372, 7, DataType.VSTRING), P("001", 2, 0, DataType.BIT) });
            Assert.True(list.Success);
            // Results are keyed by parameter id, which has the form
            // "connection/pari{index}s{subindex}d{type code}". For example, 24376, 0 of VSTRING on
            // 000 gives "000/pari24376s0d8".
            var values = list.ReadResults.ToDictionary(r => r.Parameter.Id, r => r.Value);
            Assert.Equal("1-8400-sim-000", values["000/pari24376s0d8"]);
            Assert.Equal("1-E94ASHE0034", values["001/pari24372s7d8"]);
            Assert.IsType<bool>(values["001/pari2s0d11"]);

            Assert.True(driver.WriteParameter(new DrvWriteParameterRequest(P("000", 3, 0, DataType.DOUBLEINTEGER), 7)).Success);
            // A list write may mix connections and types, and both items must succeed.
            var written = driver.WriteParameters(new[] { new DrvWriteParameterRequest(P("000", 3, 0, DataType.DOUBLEINTEGER), 8), new DrvWriteParameterRequest(P("001", 4, 0, DataType.VSTRING), "x") });
            Assert.Equal(2, written.WriteResults.Count(r => r.Success));

            Assert.True(driver.Disconnect("000").Success);
            // A second Disconnect of the same node fails with its own error code.
            Assert.Equal(0xDDE11002u, driver.Disconnect("000").ErrorCode);
            driver.Shutdown();
        }

        [Fact]
        public void CsvNodes_GetTheTypesOfTheirFile_AndAnAddressWithoutATypeGivesAnError()
        {
            var folder = Path.Combine(TestLog.ProgramData, "simulation");
            Directory.CreateDirectory(folder);
            // The first line is a comment, and every other line is type;address. Scan offers only
            // the first two addresses, because X99 gives "odd" no type.
            File.WriteAllLines(Path.Combine(folder, "nodes.csv"), new[] { "// type;address", "E84AYCE;192.168.0.5", "i550;io-1", "X99;odd" });
            Drivers.Configure(Config, $"ConfigByFile=\"1\" Path=\"{folder}\" File=\"nodes.csv\" {NoDelays}");
            var driver = Drivers.Load("Soltano.Driver.Simulation");
            Assert.True(driver.Initialize().Success);
            Assert.Equal(new[] { "192.168.0.5", "io-1" }, driver.Scan("").AvailableConnections);

            Assert.True(driver.Connect("io-1").Success);
            // The name read at 8193 is built from the node's type and address: "i550-sim-io-1".
            Assert.Equal("i550-sim-io-1", driver.ReadParameter(P("io-1", 8193, 0, DataType.VSTRING)).Value);
            Assert.Equal("IOFW51AR10", driver.ReadParameter(P("io-1", 8192, 5, DataType.VSTRING)).Value);
            // Connecting the address whose type is unknown fails with this code.
            Assert.Equal(3722514438u, driver.Connect("odd").ErrorCode);
            driver.Shutdown();
        }

        [Fact]
        public void SettingsOnTheRootElement_AreRead()
        {
            var folder = Path.Combine(TestLog.ProgramData, "LCommunication", "Communication", "Soltano");
            Directory.CreateDirectory(folder);
            // The settings sit directly on a root Config element instead of going through
            // Drivers.Configure, and NodeCnt 2 still takes effect.
            File.WriteAllText(Path.Combine(folder, Config), $"<Config ConfigByFile=\"0\" NodeCnt=\"2\" Simulate9400=\"1\" {NoDelays} />");
            var driver = Drivers.Load("Soltano.Driver.Simulation");
            Assert.True(driver.Initialize().Success);
            Assert.Equal(new[] { "000", "001" }, driver.Scan("").AvailableConnections);
            driver.Shutdown();
        }

        [Fact]
        public void RandomValues_StayInTheRangeOfTheirDataType()
        {
            Drivers.Configure(Config, $"ConfigByFile=\"0\" NodeCnt=\"1\" Simulate9400=\"1\" {NoDelays}");
            var driver = Drivers.Load("Soltano.Driver.Simulation");
            Assert.True(driver.Initialize().Success);
            Assert.True(driver.Connect("000").Success);
            // Twenty reads per type give the random values several chances to leave the range of
            // UNSIGNED8 (0 to 255) and UNSIGNED16 (0 to 65535).
            for (var i = 0; i < 20; i++)
            {
                Assert.InRange((int)driver.ReadParameter(P("000", 5, 0, DataType.UNSIGNED8)).Value, 0, byte.MaxValue);
                Assert.InRange((int)driver.ReadParameter(P("000", 6, 0, DataType.UNSIGNED16)).Value, 0, ushort.MaxValue);
            }
            driver.Shutdown();
        }
    }
}
