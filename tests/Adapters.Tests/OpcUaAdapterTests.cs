using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Lanrovel.Adapters.Communication.OpcUa;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Certificates.Contracts;
using Lanrovel.Engineering.Certificates.Implementations;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Services;
using Lanrovel.Implementations.Communication;
using Lanrovel.OpcUaClient.Errors;
using OpcUa.StandIn;
using Xunit;

namespace Adapters.Tests
{
    /// <summary>
    /// The OPC UA adapter as a start-up registers it, with the certificate manager's stores in a
    /// user folder of its own, against controller stand-ins whose endpoints are secured with the
    /// certificate Controller.der; each test has a loopback address of its own.
    /// </summary>
    public class OpcUaAdapterTests
    {
        private static readonly X509Certificate2 Certificate = new X509Certificate2(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Controller.der")));
        private static readonly ICertificatesManager CertificatesManager = StartSystem();

        [Fact]
        public void FilesAreWrittenReadAndDeletedOnATrustedController()
        {
            var device = NewFolder();
            using (var controller = Controller("127.0.0.51", device))
            {
                var channel = SystemManager.GetService<ICommunicationAdapterPool>().GetAvailableChannels().Single(found => found.Name == "EASY OPC UA");
                var communication = SystemManager.GetService<ICommunication>();
                Assert.True(communication.Open(channel).ResultObject);
                var connection = communication.CreateConnection(channel, "127.0.0.51").ResultObject;
                var asked = new List<X509Certificate2>();
                EventHandler<CertificateArgs> trust = (sender, e) =>
                {
                    asked.Add(e.Certificate);
                    e.IsTrusted = true;
                };
                channel.CertificateValidating += trust;
                Assert.True(communication.Open(connection).ResultObject);
                channel.CertificateValidating -= trust;
                Assert.Equal(Certificate.Thumbprint, asked.Single().Thumbprint);

                // more than the controller's largest byte string (4096) at once
                var files = channel.CommunicationAdapter.GetDeviceFileServicesAdapter(connection);
                var data = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
                Assert.False(files.WriteFile(connection, "/tmp/firmware/image.bin", data, null).HasError);
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(device, "tmp", "firmware", "image.bin")));
                Assert.Equal(data, files.ReadFile(connection, "/tmp/firmware/image.bin", null).Result.ResultObject);
                Assert.Equal(10000u, files.GetFileSize(connection, "/tmp/firmware/image.bin").ResultObject);

                Assert.False(files.DeleteFile(connection, "/tmp/firmware/image.bin").HasError);
                Assert.False(files.FileExists(connection, "/tmp/firmware/image.bin").ResultObject);
                Assert.False(files.DeleteDirectory(connection, "/tmp").HasError);
                Assert.False(Directory.Exists(Path.Combine(device, "tmp")));

                communication.Close(connection);
                communication.Close(channel);
            }
        }

        [Fact]
        public void ARefusedCertificateOrLoginAndALostControllerFailTheConnection()
        {
            File.Delete(Path.Combine(CertificatesManager.TrustedCertificatesPath, Certificate.Thumbprint + ".der"));
            using (var controller = Controller("127.0.0.52", NewFolder()))
            {
                controller.Users["admin"] = "secret";
                var adapter = new CommunicationAdapterOpcUa(CertificatesManager);
                var channel = adapter.SearchAvailableChannels().Single();
                adapter.Open(channel);
                var connection = adapter.CreateConnection(channel, "127.0.0.52").ResultObject;

                // no one trusts the certificate
                Assert.Equal(ErrorGroup.ConnectionCertificate, ((OpcUaError)adapter.Open(connection).ErrorObject).Group);
                Assert.True(File.Exists(Path.Combine(CertificatesManager.RejectedCertificatesPath, Certificate.Thumbprint + ".der")));

                channel.CertificateValidating += (sender, e) => e.IsTrusted = true;
                connection.Credentials = new Credentials("admin", "wrong");
                Assert.Equal(ErrorGroup.ControllerLogin, ((OpcUaError)adapter.Open(connection).ErrorObject).Group);
                connection.Credentials = new Credentials("admin", "secret");
                Assert.True(adapter.Open(connection).ResultObject);

                var files = adapter.GetDeviceFileServicesAdapter(connection);
                Assert.True(files.ReadFile(connection, "/missing.bin", null).Result.HasError);
                Assert.True(files.DeleteFile(connection, "/missing.bin").HasError);

                // the keep-alive finds the controller lost; it cannot be opened again
                controller.Stop();
                Assert.True(SpinWait.SpinUntil(() => !connection.IsOpen, 10000));
                Assert.Equal(ErrorGroup.ControllerContact, ((OpcUaError)adapter.Open(connection).ErrorObject).Group);
                Assert.True(files.FileExists(connection, "/missing.bin").HasError);
                adapter.ShutDown();
            }
        }

        /// <summary>The system with the certificates module and the OPC UA adapter registered as the start-up does.</summary>
        private static ICertificatesManager StartSystem()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
            SystemManager.Initialize(null)
                .Add(new CertificatesModule())
                .Add(new CommunicationModule(pool => pool.Register(new CommunicationAdapterOpcUa(SystemManager.GetService<ICertificatesManager>()))))
                .InitializeModules();
            return SystemManager.GetService<ICertificatesManager>();
        }

        private static UaServer Controller(string host, string device)
        {
            var controller = new UaServer(host, 48010) { Certificate = Certificate, SecurityNone = false, MaxByteStringLength = 4096 };
            controller.Objects.AddFolder("EngineeringItf").AddFileDirectory("FS", device);
            controller.Start();
            return controller;
        }

        private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    }
}
