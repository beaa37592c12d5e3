/*
 * Runs an OPC UA server on one host with an EngineeringItf folder holding devices PM1 and ETC1.
 * Each device has a state, Connect and Disconnect methods, and parameter methods. ETC1 also offers
 * ScanBus, and a folder named FS is backed by a temporary directory. The client application uses
 * trusted and rejected certificate stores beside that directory. Connect opens a session whose
 * certificate callback records each certificate it is asked about and answers with Trust. Dispose
 * stops the server and deletes the whole temporary folder, stores included.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Lanrovel.OpcUaClient.Contracts;
using Lanrovel.OpcUaClient.ControllerEngineeringInterface;
using Opc.Ua;
using OpcUa.StandIn;
using Softing.Opc.Ua.Client;

namespace OpcUaClient.Tests
{
    /// <summary>
    /// A controller stand-in with the Engineering Interface model, and the client application that
    /// reaches it. Each test uses a loopback address of its own, so that servers of tests running at
    /// the same time do not meet.
    /// </summary>
    public sealed class Controller : IDisposable
    {
        public Controller(string host, params int[] ports)
        {
            this.Host = host;
            this.Server = new UaServer(host, ports) { ProductUri = "urn:controller:test", MaxByteStringLength = 4096 };
            var itf = this.Server.Objects.AddFolder("EngineeringItf");
            AddDevice(itf.AddFolder("PM").AddFolder("PM1"));
            var etc1 = AddDevice(itf.AddFolder("ETC").AddFolder("ETC1"));
            // ScanBus accepts exactly one int of at least 0. For example, {3} returns {3, "1001"},
            // while no argument, a string or -1 fails with BadInvalidArgument.
            etc1.AddMethod("ScanBus", (o, args) =>
            {
                if (args.Length != 1 || !(args[0] is int count) || count < 0)
                {
                    throw new ServiceResultException(StatusCodes.BadInvalidArgument);
                }
                return new object[] { count, "1001" };
            });
            // Directory is set by its property initializer, which runs before this constructor
            // body, so it already exists here.
            itf.AddFileDirectory("FS", this.Directory);
            // The server starts before the client configuration is built.
            this.Server.Start();
            var config = new ApplicationConfiguration
            {
                ApplicationUri = "urn:firmware-loader",
                SecurityConfiguration = new SecurityConfiguration
                {
                    TrustedIssuerCertificates = new CertificateStoreIdentifier { StorePath = Path.Combine(this.Directory, "..", "trusted") },
                    RejectedCertificateStore = new CertificateStoreIdentifier { StorePath = Path.Combine(this.Directory, "..", "rejected") },
                },
            };
            this.Application = new UaApplication(config);
        }

        /// <summary>
        /// All instances share one certificate, loaded from Controller.der in the test's base
        /// directory.
        /// </summary>
        public static X509Certificate2 Certificate { get; } = new X509Certificate2(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Controller.der")));

        public string Host { get; }

        public UaServer Server { get; }

        public UaApplication Application { get; }

        /// <summary>The device's file system.</summary>
        public string Directory { get; } = System.IO.Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "fs")).FullName;

        /// <summary>The certificates the user was asked about.</summary>
        public List<X509Certificate2> Asked { get; } = new List<X509Certificate2>();

        /// <summary>
        /// This is the answer given to every certificate question; a test sets it to false to
        /// refuse.
        /// </summary>
        public bool Trust { get; set; } = true;

        public ControllerSession Connect(UserIdentity identity = null, string connectionId = null)
        {
            // By default the session connects to the host with a new UserIdentity.
            return new ControllerSession(SessionPurpose.Device, this.Application, connectionId ?? this.Host, identity ?? new UserIdentity(), null, args =>
            {
                this.Asked.Add(args.Certificate);
                args.IsTrusted = this.Trust;
            });
        }

        public string StoredCertificate(string store)
        {
            // The path is where the controller's certificate lands in the named store, under its
            // thumbprint with .der.
            return Path.Combine(this.Directory, "..", store, Certificate.Thumbprint + ".der");
        }

        public void Dispose()
        {
            this.Server.Dispose();
            // The parent of fs is the per-instance folder, so this removes the stores as well.
            System.IO.Directory.Delete(Path.GetDirectoryName(this.Directory), true);
        }

        /// <summary>DeviceState, Connect and Disconnect, which set it, and the parameter methods.</summary>
        private static UaNode AddDevice(UaNode device)
        {
            // DeviceState starts at 0; Connect sets it to 1 and Disconnect back to 0. The
            // parameter methods accept any call and return no outputs.
            var state = device.AddVariable("DeviceState", 0);
            device.AddMethod("Connect", (o, args) => { state.Value = 1; return new object[0]; });
            device.AddMethod("Disconnect", (o, args) => { state.Value = 0; return new object[0]; });
            var parameter = device.AddFolder("Parameter");
            foreach (var name in new[] { "AddPariNode", "AddPariNodes", "DeleteAllPariNodes", "DeletePariNode", "DeletePariNodes" })
            {
                parameter.AddMethod(name, (o, args) => new object[0]);
            }
            return device;
        }
    }
}
