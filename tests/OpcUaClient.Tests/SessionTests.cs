/*
 * Opens ControllerSession objects against test controllers and checks the endpoint chosen, the
 * trust or rejection of an unknown server certificate, how failures are sorted into ErrorGroup
 * values, the keep-alive reports and the purposes one session records. Controller records each
 * certificate question in Asked. StoredCertificate gives the file where a trusted or rejected
 * certificate is kept. A failed connection never throws: it returns an unconnected session with
 * its Error set.
 */
using System;
using System.IO;
using System.Threading;
using Lanrovel.OpcUaClient.ControllerEngineeringInterface;
using Lanrovel.OpcUaClient.Errors;
using Opc.Ua;
using Xunit;

namespace OpcUaClient.Tests
{
    /// <summary>Opening a ControllerSession: endpoint choice, certificate trust, errors, keep-alive.</summary>
    public class SessionTests
    {
        [Fact]
        public void TheUnsecuredEndpointOnPort48010IsPreferred()
        {
            // The server listens on 48010 and 4840 and has a certificate, yet the session uses
            // unsecured 48010. That is why Asked stays empty. SessionIp keeps only the leading
            // address of the longer connectionId.
            using (var controller = new Controller("127.0.0.11", 48010, 4840) { Server = { Certificate = Controller.Certificate } })
            using (var session = controller.Connect(connectionId: "127.0.0.11/ECT1/1001"))
            {
                Assert.True(session.Connected);
                Assert.Equal("127.0.0.11", session.SessionIp);
                Assert.Equal("opc.tcp://127.0.0.11:48010", session.Session.Url);
                Assert.Equal("urn:firmware-loader:1.0", session.Session.SessionName);
                Assert.Equal(4096u, session.MaxByteStringLength);
                Assert.True(session.DeviceInit);
                Assert.Empty(controller.Asked);
            }
        }

        [Fact]
        public void ASecuredEndpointOnPort4840IsUsedOnceTheUserTrustsItsCertificate()
        {
            using (var controller = new Controller("127.0.0.12", 4840) { Server = { Certificate = Controller.Certificate, SecurityNone = false } })
            {
                // With SecurityNone off, only 4840 is offered, so EndpointUrl picks the secured
                // endpoint with SignAndEncrypt.
                var endpoint = ControllerSession.EndpointUrl(controller.Application, "127.0.0.12");
                Assert.Equal("opc.tcp://127.0.0.12:4840", endpoint.Url);
                Assert.Equal(MessageSecurityMode.SignAndEncrypt, endpoint.SecurityMode);

                using (var session = controller.Connect())
                {
                    Assert.True(session.Connected);
                    // The first connection asks exactly once, about the server's own certificate,
                    // and the accepted certificate is then stored as trusted.
                    Assert.Equal(Controller.Certificate.Thumbprint, Assert.Single(controller.Asked).Thumbprint);
                    Assert.True(File.Exists(controller.StoredCertificate("trusted")));
                }

                // The trusted certificate is not asked about again.
                using (var session = controller.Connect())
                {
                    Assert.True(session.Connected);
                    Assert.Single(controller.Asked);
                }
            }
        }

        [Fact]
        public void FailuresAreGroupedAsOpcUaErrors()
        {
            // MaxSessions = 1 is what makes the second login further down fail while the first
            // session is still open.
            using (var controller = new Controller("127.0.0.13", 4840) { Server = { Certificate = Controller.Certificate, SecurityNone = false, MaxSessions = 1 } })
            {
                // Answering the trust question with no leaves the session unconnected with
                // BadCertificateUntrusted in the certificate group and stores the certificate as
                // rejected.
                controller.Trust = false;
                var refused = controller.Connect();
                Assert.False(refused.Connected);
                Assert.Equal(ErrorGroup.ConnectionCertificate, refused.Error.Group);
                Assert.Equal(StatusCodes.BadCertificateUntrusted, refused.Error.Code);
                Assert.True(File.Exists(controller.StoredCertificate("rejected")));

                controller.Trust = true;
                controller.Server.AllowAnonymous = false;
                controller.Server.Users["admin"] = "secret";
                // A wrong password and, once anonymous access is off, an anonymous login both fall
                // in the ControllerLogin group.
                Assert.Equal(ErrorGroup.ControllerLogin, controller.Connect(new UserIdentity("admin", "wrong")).Error.Group);
                Assert.Equal(ErrorGroup.ControllerLogin, controller.Connect().Error.Group);

                using (controller.Connect(new UserIdentity("admin", "secret")))
                {
                    // The server's session limit is reported in the ControllerInterface group,
                    // with the status name in Id. After the server is stopped, a connection falls
                    // in ControllerContact.
                    var second = controller.Connect(new UserIdentity("admin", "secret")).Error;
                    Assert.Equal(ErrorGroup.ControllerInterface, second.Group);
                    Assert.Equal("BadTooManySessions", second.Id);
                }

                controller.Server.Stop();
                Assert.Equal(ErrorGroup.ControllerContact, controller.Connect().Error.Group);
            }
        }

        [Fact]
        public void AFailureThatIsNoServiceErrorLeavesTheSessionUnconnected()
        {
            using (var controller = new Controller("127.0.0.16", 4840) { Server = { Certificate = Controller.Certificate, SecurityNone = false } })
            {
                // The last argument answers the certificate question. Here it throws, and the
                // constructor still returns a session: unconnected, with the error in the
                // ControllerContact group.
                var session = new ControllerSession(SessionPurpose.Device, controller.Application, controller.Host, new UserIdentity(), null,
                    args => throw new InvalidOperationException("The trust question could not be asked."));
                Assert.False(session.Connected);
                Assert.Equal(ErrorGroup.ControllerContact, session.Error.Group);
            }
        }

        [Fact]
        public void KeepAliveSignalsALostAndARestoredConnection()
        {
            using (var controller = new Controller("127.0.0.14", 48010))
            using (var session = controller.Connect())
            using (var lost = new ManualResetEventSlim())
            using (var restored = new ManualResetEventSlim())
            {
                // ConnectionLost is the event that fires once the server answers again, so it sets
                // the restored flag. KeepAliveState follows both changes within the ten-second
                // waits.
                session.SignalConnectionLost += (s, e) => lost.Set();
                session.ConnectionLost += (s, e) => restored.Set();

                controller.Server.Stop();
                Assert.True(lost.Wait(10000));
                Assert.False(session.KeepAliveState);

                controller.Server.Start();
                Assert.True(restored.Wait(10000));
                Assert.True(session.KeepAliveState);
            }
        }

        [Fact]
        public void OneSessionServesTheDeviceOnceAndEachEtherCatAddressOnce()
        {
            using (var controller = new Controller("127.0.0.15", 48010))
            using (var session = controller.Connect())
            {
                // SetCheckPurpose returns true only when the purpose for that id is still free,
                // and then records it. Connect already took the device purpose, and an Ecat
                // address can be taken once.
                Assert.False(session.SetCheckPurpose(SessionPurpose.Device, "127.0.0.15"));
                Assert.True(session.SetCheckPurpose(SessionPurpose.Ecat, "127.0.0.15/ECT1/1001"));
                Assert.False(session.SetCheckPurpose(SessionPurpose.Ecat, "127.0.0.15/ECT1/1001"));
                Assert.True(session.EcatInit);

                // Reset frees a purpose again: EcatInit turns false, and the device purpose can be
                // claimed anew.
                session.Reset(SessionPurpose.Ecat, "127.0.0.15/ECT1/1001");
                Assert.False(session.EcatInit);
                session.Reset(SessionPurpose.Device, "127.0.0.15");
                Assert.True(session.SetCheckPurpose(SessionPurpose.Device, "127.0.0.15"));
            }
        }
    }
}
