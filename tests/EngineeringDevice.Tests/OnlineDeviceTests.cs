/*
 * Checks the device model against devices served by the LD2 server. It covers code and index
 * parameter reads and writes, direct byte reads, a device lacking a parameter, disconnecting, and
 * uploading safety data. The Server fixture starts the engineering system and one Ld2Device with
 * two devices for the whole class. Each test connects through it by address, and repeated Connect
 * calls share one open channel. Offline devices created by type serve as a contrast, since they
 * read their defaults.
 */
using System;
using Lanrovel.Engineering;
using Lanrovel.Engineering.ConnectionManager.Contracts.Model;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Engineering.SafetyEditor.Contracts.Model;
using Lanrovel.Engineering.SafetyEditor.Contracts.Services;
using Lanrovel.Model.Device;
using Xunit;

namespace EngineeringDevice.Tests
{
    /// <summary>Devices on the LD2 server's stand-in, reached through the device model's services.</summary>
    public sealed class OnlineDeviceTests : IClassFixture<OnlineDeviceTests.Server>
    {
        /// <summary>
        /// These addresses match the two "device" lines in the Server's device file.
        /// </summary>
        private const string Drive = "10.0.0.9.1.1:1";
        private const string Other = "10.0.0.9.1.2:2";
        private readonly Server server;

        public OnlineDeviceTests(Server server)
        {
            this.server = server;
        }

        /// <summary>
        /// The service is fetched from SystemManager on every use.
        /// </summary>
        private static ICodeParameterManager Parameters => SystemManager.GetService<ICodeParameterManager>();

        [Fact]
        public void ParametersAreReadAndWrittenOnTheDeviceByCodeAndByIndex()
        {
            IDevice device = this.server.Devices.Connect(Drive);
            // Code 9, subindex 0 is index 0x5FFF - 9 = 0x5FF6. The device file gives that index
            // UInt16 5, which the read below expects.
            IParameter node = Parameters.GetCodeParameter(device, 9, 0);
            IParameter gain = SystemManager.GetService<IIndexParameterManager>().GetIndexParameter(device, 0x2001, 1);

            Assert.Equal("TESTDRIVE", SystemManager.GetService<IDescriptionManager>().GetDescription(device).Identity.EncodedType);
            Assert.Equal(ConnectionState.Online, SystemManager.GetService<IConnectionManager>().GetConnectionState(device));
            IParameterResult read = Parameters.Read(node);
            Assert.Equal((ushort)5, read.ParameterValue.Value);
            Assert.True(read.ParameterValue.IsVerified);
            Assert.False(Parameters.Write(Parameters.CreateParameterValue(node, 10)).HasError);
            Assert.False(Parameters.Write(Parameters.CreateParameterValue(gain, 50.5)).HasError);

            Assert.Equal((ushort)10, Parameters.Read(node).ParameterValue.Value);
            Assert.Equal(50.5, Parameters.Read(gain).ParameterValue.Value);
            // A fresh offline drive still reads its default of 1. This shows the written 10 went
            // to the device, not into the project.
            Assert.Equal((ushort)1, Parameters.Read(Parameters.GetParameter(SystemManager.GetService<IDeviceManager>().CreateDevice("TESTDRIVE"), node.Id)).ParameterValue.Value);
        }

        [Fact]
        public void CodesAreWrittenAsBytesAndReadAsByteArraysDirectly()
        {
            IDevice device = this.server.Devices.Connect(Drive);
            var communication = SystemManager.GetService<IParameterCommunication>();

            // Code 2, subindex 19 maps to index 0x5FFD, subindex 19, which starts as Byte 0 in the
            // device file.
            Assert.True(communication.WriteByte(device, new CodeId(2, 19), 1).ResultObject);

            Assert.Equal((byte)1, Parameters.Read(Parameters.GetCodeParameter(device, 2, 19)).ParameterValue.Value);
            // Code 167 is index 0x5FFF - 0xA7 = 0x5F58, listed in the file as the bytes 01020304.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, communication.ReadByteArray(device, new CodeId(167, 0)).ResultObject);
            // An offline device has no connection, so the direct read reports an error instead of
            // bytes.
            Assert.True(communication.ReadByteArray(SystemManager.GetService<IDeviceManager>().CreateDevice("TESTDRIVE"), new CodeId(167, 0)).HasError);
        }

        [Fact]
        public void AParameterTheDeviceLacksGivesTheDevicesErrorAndADisconnectedDeviceIsOffline()
        {
            // Other has only the 0x1008 entry, so code 9 (index 0x5FF6) is missing on it.
            IDevice device = this.server.Devices.Connect(Other);
            IParameter node = Parameters.GetCodeParameter(device, 9, 0);

            Assert.True(Parameters.Write(Parameters.CreateParameterValue(node, 10)).HasError);
            Assert.True(Parameters.Read(node).HasError);

            SystemManager.GetService<IConnectionManager>().Disconnect(device);
            Assert.Equal(ConnectionState.Offline, SystemManager.GetService<IConnectionManager>().GetConnectionState(device));
            // Once offline, the same parameter reads its default of 1 instead of an error.
            Assert.Equal((ushort)1, Parameters.Read(node).ParameterValue.Value);
        }

        [Fact]
        public void TheSafetyDataIsUploadedFromTheDevicesSafetyFolder()
        {
            var safety = SystemManager.GetService<ISafetyManager>();

            ISafetyData data = safety.UploadSafetyData(this.server.Devices.Connect(Drive), new CancelationToken());

            Assert.Equal("parameters", System.Text.Encoding.UTF8.GetString(data.ParameterSet));
            // Crc32 from System.IO.Hashing over the uploaded bytes must equal the stored CRC.
            Assert.Equal(System.IO.Hashing.Crc32.HashToUInt32(data.ParameterSet), data.ParameterSetCrc);
            Assert.Equal("secret", System.Text.Encoding.UTF8.GetString(data.DownloadPassword));
            // Other has no /NVM/safety folder, and the upload gives null rather than data.
            Assert.Null(safety.UploadSafetyData(this.server.Devices.Connect(Other), new CancelationToken()));
        }

        /// <summary>The LD2 server with a test drive (its safety files too) and a drive of the same type lacking code 9.</summary>
        public sealed class Server : IDisposable
        {
            public Server()
            {
                // xUnit creates this fixture once for the class, before any test runs, and
                // disposes it after the last one. The system must be up before devices are
                // connected.
                EngineeringSystem.Start();
                // Each "device" line begins a device, and the lines under it describe that
                // device's parameters, folders and files up to the next "device" line.
                this.Devices = new Ld2Device(@"device 10.0.0.9.1.1:1
param 0x1008 0 String TESTDRIVE
param 0x5FFD 19 Byte 0
param 0x5FF6 0 UInt16 5
param 0x2001 1 Double 12.5
param 0x5F58 0 Byte[] 01020304
dir /NVM/safety
file /NVM/safety/SafePar.ssf parameters
file /NVM/safety/SafePWD.pwd secret
device 10.0.0.9.1.2:2
param 0x1008 0 String TESTDRIVE
");
            }

            public Ld2Device Devices { get; }

            public void Dispose()
            {
                // Disposing stops the server process and removes its folder.
                this.Devices.Dispose();
            }
        }
    }
}
