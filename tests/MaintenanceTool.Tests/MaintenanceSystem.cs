using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using EngineeringDevice.Tests;
using Lanrovel.Engineering;
using Lanrovel.Engineering.DialogsService.Contracts.Services;
using Lanrovel.Engineering.StartUp;
using Lanrovel.MaintenanceTool;
using Xunit;

namespace MaintenanceTool.Tests
{
    /// <summary>
    /// The Maintenance Tool's engineering system, started once for all tests as its App starts it,
    /// with the LD2 server's stand-in running for the whole run (a drive naming its function codes,
    /// an 8400 HighLine, which its scan identifies, and an i500). The program's folder is the test host's, so the start-up is pointed at
    /// a folder of this run that holds a Simulation folder with the simulated devices' list; the
    /// Soltano configuration folder (ProgramData) is one of this run too. The user's answers in file
    /// dialogs are the test's.
    /// </summary>
    public sealed class MaintenanceSystem : IDisposable
    {
        public const string Drive = "10.0.0.15.1.1:1";
        public const string HighLine = "10.0.0.15.1.2:2";
        public const string I500 = "10.0.0.15.1.3:3";

        public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "MaintenanceTool" + Guid.NewGuid().ToString("N"))).FullName;

        public static readonly Answers Dialogs = new Answers();

        private const string Devices = @"device " + Drive + @"
param 0x1008 0 String MTDRIVE
param 0x5FFD 1 Byte 0
param 0x5FD7 0 Byte 1
param 0x5F7D 0 Byte 0
param 0x5F4B 0 Byte 0
device " + HighLine + @"
param 0x1008 0 String E84AFGHC4001
param 0x1018 1 UInt32 0x1234
param 0x1018 2 UInt32 0x0950
param 0x1018 3 UInt32 0x00010002
param 0x5FFD 1 Byte 0
param 0x5FFD 19 Byte 0
param 0x5FF4 0 UInt16 3000
device " + I500 + @"
param 0x1008 0 String IOFW51AR10
";

        public MaintenanceSystem()
        {
            Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Folder, "ProgramData"));
            Directory.CreateDirectory(Path.Combine(Folder, "Program", "Simulation"));
            File.WriteAllLines(Path.Combine(Folder, "Program", "Simulation", "SoltanoSimulationConfig.csv"), new[] { "// type;address", "E84AVSCE;sim-1", "E94AMHE;sim-2" });
            this.Server = new Ld2Device(Devices);
            At(Path.Combine(Folder, "Program")).InitializeSystem(null);
            SystemManager.RegisterInstance<IDialogsService>(Dialogs);
        }

        public Ld2Device Server { get; }

        /// <summary>A start-up whose program folder is the given one.</summary>
        internal static MaintenanceToolStartUp At(string programFolder)
        {
            var startUp = new MaintenanceToolStartUp();
            typeof(SystemStartUp).GetField("applicationDirectory", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(startUp, new DirectoryInfo(programFolder));
            return startUp;
        }

        public void Dispose()
        {
            this.Server.Dispose();
            Directory.Delete(Folder, true);
        }

        /// <summary>The file names the user gives, in turn; the errors the user is shown.</summary>
        public sealed class Answers : IDialogsService
        {
            public Queue<string> FileNames { get; } = new Queue<string>();

            /// <summary>The errors shown to the user.</summary>
            public List<string> Errors { get; } = new List<string>();

            public string AskOpenFileName(string filter) => this.FileNames.Dequeue();

            public string AskSaveFileName(string filter) => this.FileNames.Dequeue();

            public void ShowError(string text) => this.Errors.Add(text);
        }
    }

    [CollectionDefinition(nameof(MaintenanceSystem))]
    public sealed class MaintenanceSystemCollection : ICollectionFixture<MaintenanceSystem>
    {
    }
}
