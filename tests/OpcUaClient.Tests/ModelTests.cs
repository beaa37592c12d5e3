/*
 * Checks what a connected ControllerSession learns about the server's Engineering Interface:
 * whether the model is present, the node identifiers found by browsing, whether the server build
 * counts as old, whether the session's identity matches a login, and calling methods by a
 * slash-separated path through OpcUaMethods. Each test builds its own Controller on a separate
 * loopback address and disposes the controller and its session at the end. Browsing has to come
 * before anything that reads the browsed nodes or calls methods by path.
 */
using System.Linq;
using Lanrovel.OpcUaClient.Contracts;
using Lanrovel.OpcUaClient.ControllerEngineeringInterface;
using Opc.Ua;
using OpcUa.StandIn;
using Xunit;

namespace OpcUaClient.Tests
{
    /// <summary>The Engineering Interface model, the server's version, the identity and method calls.</summary>
    public class ModelTests
    {
        [Fact]
        public void TheEngineeringInterfaceModelIsBrowsed()
        {
            using (var controller = new Controller("127.0.0.21", 48010))
            using (var session = controller.Connect())
            {
                Assert.True(session.HasEngineeringInterfaceModel());
                // The node properties asserted below are only filled by this browse, so it has to
                // succeed first.
                Assert.True(session.BrowseEngineeringInterfaceModel());

                // Identifiers are server paths without a leading Objects segment, while the paths
                // given to OpcUaMethods further down start with Objects/.
                Assert.Equal("EngineeringItf/PM/PM1", session.Pm1Root.Identifier);
                Assert.Equal("EngineeringItf/PM/PM1/Connect", session.Pm1MethodConnect.Identifier);
                Assert.Equal("EngineeringItf/PM/PM1/DeviceState", session.Pm1DeviceState.Identifier);
                Assert.Equal("EngineeringItf/PM/PM1/Parameter/DeletePariNodes", session.Pm1ParameterMethodDeletePariNodes.Identifier);
                Assert.Equal("EngineeringItf/ETC/ETC1/ScanBus", session.Etc1MethodScanBus.Identifier);
                Assert.Equal("EngineeringItf/ETC/ETC1/Parameter/AddPariNode", session.Etc1ParameterMethodAddPariNode.Identifier);
                Assert.Equal("EngineeringItf/FS", session.FsRoot.Identifier);
            }
        }

        [Fact]
        public void AServerWithoutTheModelHasNone()
        {
            // The plain UaServer serves no Engineering Interface. The controller sits at another
            // address, and connectionId points the session at the server, so the connection
            // succeeds while the model check fails.
            using (var server = new UaServer("127.0.0.24", 4840))
            using (var controller = new Controller("127.0.0.25"))
            {
                server.Start();
                using (var session = controller.Connect(connectionId: "127.0.0.24"))
                {
                    Assert.True(session.Connected);
                    Assert.False(session.HasEngineeringInterfaceModel());
                }
            }
        }

        /// <summary>
        /// Only versions below 2 count as old. A string that does not start with a number, such as
        /// "V2", is reported as not old and does not throw.
        /// </summary>
        [Theory]
        [InlineData("1.4.2", true)]
        [InlineData("2.0.1", false)]
        [InlineData("V2", false)]
        public void OnlyServersBeforeVersion2AreOld(string version, bool old)
        {
            using (var controller = new Controller("127.0.0.26", 48010) { Server = { BuildInfo = { SoftwareVersion = version } } })
            using (var session = controller.Connect())
            {
                Assert.Equal(old, session.CheckServerBuildVersion());
            }
        }

        [Fact]
        public void TheSessionIdentityIsComparedWithTheLogin()
        {
            using (var controller = new Controller("127.0.0.27", 48010) { Server = { Users = { ["admin"] = "secret", ["maintenance"] = "test-default" } } })
            {
                using (var session = controller.Connect(new UserIdentity("admin", "secret")))
                {
                    // CheckIdentity compares the session's own login with the given name and
                    // password. The third argument asks for an anonymous session, so a named
                    // session fails that check, and it also fails null credentials without the
                    // flag.
                    Assert.True(session.CheckIdentity("admin", "secret", false));
                    Assert.False(session.CheckIdentity("admin", "other", false));
                    Assert.False(session.CheckIdentity(null, null, true));
                    Assert.False(session.CheckIdentity(null, null, false));
                }

                using (var session = controller.Connect())
                {
                    Assert.True(session.CheckIdentity(null, null, true));
                    Assert.False(session.CheckIdentity("admin", "secret", false));
                }

                // A session taken over with the default login counts only on servers before version 2.
                using (var session = controller.Connect(ControllerEngineeringInterface.DefaultUserIdentity))
                {
                    // The reported version is changed on the already open session and the same
                    // call then fails, so the version is read each time the identity is checked.
                    Assert.True(session.CheckIdentity(null, null, false));
                    controller.Server.BuildInfo.SoftwareVersion = "2.0";
                    Assert.False(session.CheckIdentity(null, null, false));
                }
            }
        }

        [Fact]
        public void MethodsAreCalledByTheirPath()
        {
            using (var controller = new Controller("127.0.0.28", 48010))
            using (var session = controller.Connect())
            {
                session.BrowseEngineeringInterfaceModel();
                IOpcUaMethods methods = new OpcUaMethods(session);
                const string etc1 = "Objects/EngineeringItf/ETC/ETC1";

                Assert.True(methods.NodeExists("127.0.0.28", etc1));
                Assert.False(methods.NodeExists("127.0.0.28", "Objects/EngineeringItf/ETC/ETC2"));
                // The names come back in the server's order and include the child nodes
                // DeviceState and Parameter next to the methods.
                Assert.Equal(new[] { "DeviceState", "Connect", "Disconnect", "Parameter", "ScanBus" }, methods.GetMethodNames("127.0.0.28", etc1));

                // The method's output arguments come back as an object array, here 2 and "1001"
                // for the argument 2.
                Assert.Equal(new object[] { 2, "1001" }, methods.Call("127.0.0.28", etc1, "ScanBus", 2));
                // An unknown method name or a missing node gives null rather than an exception.
                Assert.Null(methods.Call("127.0.0.28", etc1, "Reboot"));
                Assert.Null(methods.Call("127.0.0.28", "Objects/EngineeringItf/ETC/ETC2", "ScanBus", 2));
                // A bad status from the server, here for the argument -1, is raised as
                // OpcUaMethodsException, and its message carries the status name.
                var error = Assert.Throws<OpcUaMethodsException>(() => methods.Call("127.0.0.28", etc1, "ScanBus", -1));
                Assert.Contains("BadInvalidArgument", error.Message);
            }
        }
    }
}
