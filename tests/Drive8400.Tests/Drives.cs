/*
 * Starts the engineering system once for the Drives collection, together with an Ld2Device server
 * described by a text script of device, param, table, dir, file and clears lines. Tests reach the
 * server through Server and read codes through Read. Dispose shuts the server down after the
 * collection. TransferMessages records everything a transfer reports and sets Done when it
 * finishes.
 */
using System;
using System.Threading;
using Lanrovel.Engineering;
using Lanrovel.Engineering.DataTransferManager.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Model.Device;
using Xunit;

namespace Drive8400.Tests
{
    /// <summary>
    /// The engineering system as the 8400 example starts it (the 8400 strategies and add-in registered
    /// as the engineering start does), and the LD2 server with four 8400 drives: A a HighLine with logbook, safety files and an
    /// EtherCAT module; B a BaseLine lacking code 443; C a HighLine without safety files whose logbook
    /// holds a bare-id error, an unknown error and a repeated entry; D a HighLine protected by its password.
    /// </summary>
    public sealed class Drives : IDisposable
    {
        /// <summary>
        /// Tests connect to a drive with these strings, and each one also opens its device block in
        /// the script.
        /// </summary>
        public const string A = "10.0.0.84.1.1:1";
        public const string B = "10.0.0.84.1.2:2";
        public const string C = "10.0.0.84.1.3:3";
        public const string D = "10.0.0.84.1.4:4";

        /// <summary>
        /// A parameter block shared by A and C. It is appended right after their device lines, and
        /// its first line gives the type string E84AFGHC4001.
        /// </summary>
        private const string HighLine = @"param 0x1008 0 String E84AFGHC4001
param 0x5FFD 1 Byte 0
param 0x5FFD 19 Byte 0
param 0x5FFD 21 Byte 0
param 0x5FF4 0 UInt16 3000
param 0x5FA1 0 UInt32 0
param 0x5F5C 1 UInt16 2
param 0x5F5C 2 UInt16 3
param 0x5F5B 1 UInt16 1
param 0x5F56 0 UInt16 0
param 0x5E98 0 Byte 0
param 0x5E44 0 UInt16 5
param 0x5E43 0 UInt16 2
param 0x29DA 0 Byte 8
param 0x5F54 0 Byte 0
clears 0x5FFD 21 0x5F58 0
";

        public Drives()
        {
            // Applies to every thread that sets no culture of its own, so formatting and parsing
            // do not follow the machine's culture.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            // The system is initialized before the server is built and devices connect to it.
            Drive8400.Example.Program.InitializeSystem();
            // A and C are followed by "\n" and the HighLine block, then their own table lines. B
            // and D declare their parameters inline.
            this.Server = new EngineeringDevice.Tests.Ld2Device("device " + A + "\n" + HighLine + @"table 0x5F58 0 0x5F54 0 Byte[] 000000000001000005000A0C8D0E0000010000200200010003000000
table 0x5F58 0 0x5F54 0 Byte[] 010000000002000002001408201C0000020000F00100000003000100
table 0x5F58 0 0x5F54 0 Byte[] 02000000000100000700D5170A000000090000000100010002000100
dir /NVM/safety
file /NVM/safety/SafePar.ssf safety parameters
file /NVM/safety/SafePWD.pwd secret
device " + B + @"
param 0x1008 0 String E84AFGB2001
param 0x5FFD 19 Byte 0
param 0x5FFD 21 Byte 0
param 0x5F54 0 Byte 0
table 0x5F58 0 0x5F54 0 Byte[] 000000000003000005000A0C3C000000
table 0x5F58 0 0x5F54 0 Byte[] 010000000001000002001408100E0000
device " + C + "\n" + HighLine + @"table 0x5F58 0 0x5F54 0 Byte[] 00000000000100000700D5170A000000090000000100010002000100
table 0x5F58 0 0x5F54 0 Byte[] 01000000000100000100630C14000000010000000000000000000000
table 0x5F58 0 0x5F54 0 Byte[] 01000000000100000100630C14000000010000000000000000000000
table 0x5F58 0 0x5F54 0 Byte[] 020000000001000005000A0C8D0E0000010000200200010003000000
device " + D + @"
param 0x1008 0 String E84AFGHC4001
param 0x5FA1 0 UInt32 1234
");
        }

        public EngineeringDevice.Tests.Ld2Device Server { get; }

        public static IParameterManager Parameters => SystemManager.GetService<IParameterManager>();

        /// <summary>The value of the device's code, as the parameter manager reads it.</summary>
        public static object Read(IDevice device, int code, int subCode = 0)
        {
            // Returns null when the read value has no ParameterValue.
            return Parameters.Read(Parameters.GetParameter(device, new CodeId(code, subCode))).ParameterValue?.Value;
        }

        public void Dispose()
        {
            this.Server.Dispose();
        }
    }

    /// <summary>
    /// The name must match the Collection attribute on the test classes for them to get this
    /// fixture.
    /// </summary>
    [CollectionDefinition(nameof(Drives))]
    public sealed class DrivesCollection : ICollectionFixture<Drives>
    {
    }

    /// <summary>Records what a transfer reports.</summary>
    public sealed class TransferMessages : ITransferMessageHandler
    {
        /// <summary>
        /// Optional; when null, progress is only recorded.
        /// </summary>
        private readonly Action<ITransfer, int> onProgress;

        public TransferMessages(Action<ITransfer, int> onProgress = null)
        {
            this.onProgress = onProgress;
        }

        public System.Collections.Generic.List<int> Progress { get; } = new System.Collections.Generic.List<int>();

        public System.Collections.Generic.List<string> Errors { get; } = new System.Collections.Generic.List<string>();

        public System.Collections.Generic.List<string> Messages { get; } = new System.Collections.Generic.List<string>();

        public int Finished { get; private set; }

        public ManualResetEventSlim Done { get; } = new ManualResetEventSlim();

        public void NotifyProgress(ITransfer transfer, int current, int maximum, string text)
        {
            // Integer percent: for example, current 1 of maximum 3 records 33.
            this.Progress.Add(current * 100 / maximum);
            this.onProgress?.Invoke(transfer, current);
        }

        public void NotifyError(ITransfer transfer, string error) => this.Errors.Add(error);

        public void NotifyMessage(ITransfer transfer, string message, bool isWarning) => this.Messages.Add(message);

        public void NotifyFinished(ITransfer transfer)
        {
            // Counts every finish, while Done stays set after the first one.
            this.Finished++;
            this.Done.Set();
        }
    }
}
