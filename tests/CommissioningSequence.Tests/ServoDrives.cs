using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using EngineeringDevice.Tests;
using Lanrovel.Adapters.Communication.Ld2;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Communication.Contracts.Services;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Implementations.ApplicationController;
using Lanrovel.Implementations.Communication;
using Lanrovel.Implementations.ConnectionManager;
using Lanrovel.Implementations.Device;
using Lanrovel.Implementations.Parameter;
using Lanrovel.Implementations.ProjectManager;
using Lanrovel.Model.Device;
using Xunit;

namespace CommissioningSequence.Tests
{
    /// <summary>
    /// Servo drives of the type the sequence's description gives (SERVODRIVE) on the LD2 server's stand-in, each with
    /// all the parameters of that description at their defaults unless a test's drive says otherwise, and with the
    /// oscilloscope's files where a measurement reads them. The engineering system reaches them through the LD2 adapter.
    /// </summary>
    public sealed class ServoDrives : IDisposable
    {
        public const string SpeedController = "10.0.0.20.1.1:1";
        public const string TestMovement = "10.0.0.20.1.2:2";
        public const string TuningApplication = "10.0.0.20.1.3:3";
        public const string CurrentLoop = "10.0.0.20.1.4:4";
        public const string Mechanics = "10.0.0.20.1.5:5";
        public const string Export = "10.0.0.20.1.6:6";
        public const string Enabled = "10.0.0.20.1.7:7";
        public const string ScopeBusy = "10.0.0.20.1.8:8";
        public const string Fault = "10.0.0.20.1.9:9";

        /// <summary>The current loop the recordings hold: T1 = 200 µs, T2 = 150 µs, dead time 120 µs.</summary>
        public const double T1 = 2e-4, T2 = 1.5e-4, Tsi = 1.2e-4;

        /// <summary>Offsets of the recorded variables in the drives' symbol list.</summary>
        public const int TorqueSetPointOffset = 0x2004, CurrentSetpointOffset = 0x1000;

        private const string Symbols = @"A.pmtask16->s32_isq_soll_filt 0x1000\nA.pmtask16->s32_isq 0x1004\nA.pmtask16->s32_n_ist_fb 0x1008\n" +
            @"A.pmtask16->SimMachineState.s32_n 0x100C\nA.pmtask04->s32_mfe_trigger 0x2000\nA.pmtask04->s32_TorqueSetPoint 0x2004\n";

        private static readonly int[] TuningApplications = { 0x500A, 0x500D };

        private readonly Ld2Device server;

        public ServoDrives()
        {
            SystemManager.Initialize(null)
                .Add(new CommunicationModule(pool => pool.Register(new CommunicationAdapterLd2())))
                .Add(new ConnectionManagerModule())
                .Add(new ProjectManagerModule())
                .Add(new DeviceModule(manager => { }))
                .Add(new ParameterModule())
                .Add(new ApplicationControllerModule())
                .InitializeModules();
            this.server = new Ld2Device(
                Drive(SpeedController, TuningApplications) +
                Drive(TestMovement, TuningApplications) +
                Drive(TuningApplication, new int[0]) +
                Drive(CurrentLoop, TuningApplications, Scope(CurrentLoopResponse, 1, 1e6, 1e6)) +
                Drive(Mechanics, TuningApplications, Scope(MechanicsResponse, 0.005, Math.Pow(2, 30), Math.Pow(2, 30) * 3000 / 240000)) +
                Drive(Export, TuningApplications, Scope(CurrentLoopResponse, 1, 1e6, 1e6)) +
                Drive(Enabled, TuningApplications, "param 0x6041 0 UInt16 0x0237\n") +
                Drive(ScopeBusy, TuningApplications, "param 0x2616 0 UInt16 2\n" + Scope(CurrentLoopResponse, 1, 1e6, 1e6)) +
                Drive(Fault, TuningApplications, "param 0x6041 0 UInt16 0x0218\n"));
        }

        public static Complex CurrentLoopResponse(Complex s) => Complex.Exp(-s * Tsi) / (1 + s * T1 + s * s * T2 * T2);

        /// <summary>
        /// Speed over torque of a three-mass mechanics behind the current loop: inertia 50 ms, anti-resonances at 80 and
        /// 400 Hz, resonances at 120 and 600 Hz.
        /// </summary>
        public static Complex MechanicsResponse(Complex s) =>
            CurrentLoopResponse(s) / (s * 0.05) * Pair(s, 80, 0.05) * Pair(s, 400, 0.03) / (Pair(s, 120, 0.04) * Pair(s, 600, 0.02));

        /// <summary>The servo drive at the address, online, in a sequence of a motor of 3000 rpm, 10 Nm, 10 A.</summary>
        public Sequence Connect(string address)
        {
            return new Sequence(this.server.Connect(address))
            {
                RatedSpeed = 3000,
                MaxMotorSpeed = 3000,
                RatedTorque = 10,
                RatedCurrent = 10,
                MaxCurrentDevice = 10,
                InertiaMotor = 0.001,
                UnitsPerMotorRevolution = 360,
                GearboxMount = 1,
                FChop = "8 kHz",
            };
        }

        /// <summary>The drive's value of the parameter, read as a tool reads it.</summary>
        public static double Value(Sequence sequence, int index, int subIndex)
        {
            IIndexParameterManager parameters = sequence.IndexParameterManager;
            return Convert.ToDouble(parameters.Read(parameters.GetIndexParameter(sequence.Device, index, subIndex)).ParameterValue.Value, CultureInfo.InvariantCulture);
        }

        /// <summary>Sets a value as the drive itself would, whether the description lets a tool write it or not.</summary>
        public static void Set(Sequence sequence, int index, int subIndex, short value)
        {
            IConnection connection = SystemManager.GetService<IConnectionManager>().GetConnection(sequence.Device);
            var communication = SystemManager.GetService<ICommunication>();
            IItemDefinition definition = communication.CreateItemDefinitionByIndex(connection, index, subIndex, ItemDataType.Short).ResultObject;
            Assert.True(communication.Write(connection.Channel, definition, value).ResultObject);
        }

        /// <summary>
        /// The drive's speed control as the test movement and the gain search meet it: its stability indicator (0x2902)
        /// reports oscillation (3) while the speed controller's gain (0x2900:1) exceeds the limit, or the position
        /// controller's (0x2980) does, until the returned object is disposed.
        /// </summary>
        public static IDisposable Oscillating(Sequence sequence, double speedGainLimit, double positionGainLimit)
        {
            var stop = new CancellationTokenSource();
            var drive = new Thread(() =>
            {
                while (!stop.IsCancellationRequested)
                {
                    bool oscillating = Value(sequence, 0x2900, 1) > speedGainLimit || Value(sequence, 0x2980, 0) > positionGainLimit;
                    Set(sequence, 0x2902, 0, (short)(oscillating ? 3 : 0));
                    Thread.Sleep(10);
                }
            });
            drive.Start();
            return new Stop(() =>
            {
                stop.Cancel();
                drive.Join();
            });
        }

        /// <summary>Starts the step's run and waits until the step reports that it no longer runs.</summary>
        public static void RunToEnd(Step step, Func<bool> notRunning, Action start)
        {
            using (var stopped = new ManualResetEventSlim())
            {
                PropertyChangedEventHandler changed = (sender, e) =>
                {
                    if (e.PropertyName == "StatusAndProgress" && notRunning())
                    {
                        stopped.Set();
                    }
                };
                step.PropertyChanged += changed;
                start();
                Assert.True(stopped.Wait(TimeSpan.FromSeconds(60)), "the step did not end");
                step.PropertyChanged -= changed;
            }
        }

        public void Dispose()
        {
            this.server.Dispose();
        }

        private static Complex Pair(Complex s, double hz, double zeta) => 1 + 2 * zeta * s / (2 * Math.PI * hz) + s * s / Math.Pow(2 * Math.PI * hz, 2);

        /// <summary>
        /// The device file's entry of a servo drive: every parameter of its description at its default, without those of
        /// the tuning applications left out, then the given lines.
        /// </summary>
        private static string Drive(string address, int[] without, string lines = "")
        {
            string description = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceDescriptions", "SERVODRIVE.xml");
            var entry = new StringBuilder("device " + address + "\nparam 0x1008 0 String SERVODRIVE\n");
            foreach (XElement parameter in XDocument.Load(description).Root.Elements("Parameter"))
            {
                if (!without.Contains(Convert.ToInt32((string)parameter.Attribute("Index"), 16)))
                {
                    entry.AppendFormat("param {0} {1} {2} {3}\n", (string)parameter.Attribute("Index"), (string)parameter.Attribute("SubIndex"), (string)parameter.Attribute("Type"), (string)parameter.Attribute("Default"));
                }
            }

            return entry + lines;
        }

        /// <summary>
        /// The oscilloscope's files: the symbol list, and a recording of 2048 samples of 62.5 µs whose first channel is a
        /// multisine on the 256 lowest frequencies of the recording, each of the amplitude, and whose second is the
        /// response to it; each channel in counts of its scale a unit. The third channel is zero.
        /// </summary>
        private static string Scope(Func<Complex, Complex> response, double amplitude, double inputScale, double responseScale)
        {
            const int Samples = 2048, Lines = 256;
            var recording = new byte[Samples * 12];
            var input = new double[Samples];
            var output = new double[Samples];
            for (var k = 1; k <= Lines; k++)
            {
                Complex gain = response(new Complex(0, 2 * Math.PI * k / (Samples * 62.5e-6)));
                double phase = -Math.PI * k * (k - 1) / Lines;
                for (var n = 0; n < Samples; n++)
                {
                    double angle = 2 * Math.PI * k * n / Samples + phase;
                    input[n] += inputScale * amplitude * Math.Cos(angle);
                    output[n] += responseScale * amplitude * gain.Magnitude * Math.Cos(angle + gain.Phase);
                }
            }

            for (var n = 0; n < Samples; n++)
            {
                BitConverter.GetBytes((int)Math.Round(input[n])).CopyTo(recording, n * 12);
                BitConverter.GetBytes((int)Math.Round(output[n])).CopyTo(recording, n * 12 + 4);
            }

            return "file " + Sequence.OscilloscopeSymbols + " " + Symbols + "\nbinfile " + Sequence.OscilloscopeRecording + " " + BitConverter.ToString(recording).Replace("-", string.Empty) + "\n";
        }

        private sealed class Stop : IDisposable
        {
            private readonly Action stop;

            public Stop(Action stop)
            {
                this.stop = stop;
            }

            public void Dispose()
            {
                this.stop();
            }
        }
    }
}
