using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using CommissioningSequence.Tools;
using Lanrovel.Engineering;
using Lanrovel.Engineering.ApplicationController.Contracts.Services;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Logging.Contracts;
using Lanrovel.Model.Device;

namespace CommissioningSequence
{
    /// <summary>
    /// The commissioning of one drive: what its steps share. It holds the drive's motor, mechanics and controller data
    /// (set by the application or by the steps), the results of the steps, and, read from the drive when the sequence is
    /// created, the parameter values the steps restore and which optional parameter sets the drive has.
    /// </summary>
    public class Sequence
    {
        /// <summary>The drive's file that lists the variables its oscilloscope records: one "name offset" a line.</summary>
        public const string OscilloscopeSymbols = "/Oscilloscope/Symbols.txt";

        /// <summary>The drive's file that holds the oscilloscope's last recording.</summary>
        public const string OscilloscopeRecording = "/Oscilloscope/Recording.bin";

        /// <summary>The parameters whose values the steps write back when they are left without a result of their own.</summary>
        private static readonly IEnumerable<IndexId> RestoredParameters = new[]
            {
                Step.IndexId2900Sub2, Step.IndexId2900Sub3, Step.IndexId2901Sub0, Step.IndexId2903Sub0, Step.IndexId2C44Sub11,
                Step.IndexId2942Sub1, Step.IndexId2C04Sub18, Step.IndexId2941Sub0, Step.IndexId2C04Sub19, Step.IndexId2C09Sub18,
            }
            .Concat(Step.LsdSaturationCharacteristic)
            .Concat(Step.LsqSaturationCharacteristic);

        private Dictionary<string, int> oscilloscopeSymbols;

        public Sequence(IDevice device)
        {
            this.Device = device;
            this.IndexParameterManager = SystemManager.GetService<IIndexParameterManager>();
            this.ApplicationController = SystemManager.GetService<IApplicationController>();
            foreach (IndexId indexId in RestoredParameters)
            {
                IParameter parameter = this.IndexParameterManager.GetParameter(device, indexId);
                IParameterResult read = parameter == null ? null : this.IndexParameterManager.Read(parameter);
                if (read != null && !read.HasError)
                {
                    this.ParameterValuesRestoreList[indexId] = read.ParameterValue;
                }
            }

            this.LsqExists = this.HasParameter(Step.IndexId2C09Sub1);
            this.SimParameterExists = this.HasParameter(Step.IndexId2923Sub1);
            this.VpCurrentInfoExist = this.HasParameter(Step.IndexId2DE0Sub30);
            this.AutoTunerOptGoalExist = this.HasParameter(Step.IndexId500ASub175) || this.HasParameter(Step.IndexId500DSub175);
            this.TestMovementWithRampSupported = this.HasParameter(Step.IndexId2921Sub5);
        }

        /// <summary>The ways a step is left.</summary>
        public enum Navigation
        {
            NavigateForward,
            Skip
        }

        public IDevice Device { get; }

        public IIndexParameterManager IndexParameterManager { get; }

        public IApplicationController ApplicationController { get; }

        /// <summary>The log of the sequence's steps; none where null.</summary>
        public ILog Log { get; set; }

        /// <summary>The drive's values when the sequence began, of the parameters the steps restore.</summary>
        public Dictionary<IndexId, IParameterValue> ParameterValuesRestoreList { get; } = new Dictionary<IndexId, IParameterValue>();

        /// <summary>The fits of the current loop and of the mechanics; the steps set its values.</summary>
        public FittingResult FittingResult { get; } = new FittingResult();

        /// <summary>Whether the drive has the lost-load table of the q-axis saturation (0x2C09).</summary>
        public bool LsqExists { get; }

        /// <summary>Whether the drive has the simulation parameters (0x2923).</summary>
        public bool SimParameterExists { get; }

        /// <summary>Whether the drive gives the current controller's gain adaption to its chopper frequency (0x2DE0:30).</summary>
        public bool VpCurrentInfoExist { get; }

        /// <summary>Whether the drive's tuning application takes an optimisation goal (0x500A:175 or 0x500D:175).</summary>
        public bool AutoTunerOptGoalExist { get; }

        /// <summary>Whether the drive has the ramp generator of the test movement (0x2921).</summary>
        public bool TestMovementWithRampSupported { get; }

        /// <summary>Whether the user may import step data from files.</summary>
        public bool ImportPermitted { get; set; }

        /// <summary>Whether the drive's oscilloscope takes the short recording with the short excitation.</summary>
        public bool SmallOscilloscopeShortMfe { get; set; }

        /// <summary>The number of samples the drive's oscilloscope records a channel.</summary>
        public int MaximalOszSamples { get; set; }

        public bool HasHangingLoad { get; set; }

        /// <summary>Unit of the load side.</summary>
        public KinematicStep.Unit Unit { get; set; }

        /// <summary>Load-side units a motor revolution.</summary>
        public double UnitsPerMotorRevolution { get; set; }

        /// <summary>Gearbox ratio, motor revolutions a load revolution.</summary>
        public double GearboxMount { get; set; }

        /// <summary>Rated speed in rpm.</summary>
        public double RatedSpeed { get; set; }

        /// <summary>Maximum motor speed in rpm.</summary>
        public double MaxMotorSpeed { get; set; }

        /// <summary>Rated torque in Nm.</summary>
        public double RatedTorque { get; set; }

        /// <summary>Rated current in A.</summary>
        public double RatedCurrent { get; set; }

        /// <summary>The torque-forming part of the rated current in A.</summary>
        public double RatedCurrent4Torque { get; set; }

        /// <summary>Maximum current of the drive in A.</summary>
        public double MaxCurrentDevice { get; set; }

        /// <summary>Scale of the raw torque values to Nm.</summary>
        public double Scale2Torque { get; set; }

        /// <summary>Inertia of the motor in kg m².</summary>
        public double InertiaMotor { get; set; }

        /// <summary>Inertia of the motor's brake in kg m².</summary>
        public double InertiaBrake { get; set; }

        /// <summary>Chopper frequency as the drive names it, e.g. "8 kHz".</summary>
        public string FChop { get; set; }

        /// <summary>Firmware version of the drive.</summary>
        public string SwVersion { get; set; }

        /// <summary>Speed controller: gain in Nm/rpm, reset and rate time and setpoint filter in ms.</summary>
        public double VpDrz { get; set; }

        public double TnDrz { get; set; }

        public double TvDrz { get; set; }

        public double TFilterDrz { get; set; }

        /// <summary>Speed controller: total, first and second time constant of the closed loop in s.</summary>
        public double DrzTot { get; set; }

        public double DrzT1 { get; set; }

        public double DrzT2 { get; set; }

        /// <summary>The speed controller's gain that the initial step determined.</summary>
        public double DrzVpDetermination { get; set; }

        /// <summary>Current controller: gain in V/A, reset time in ms.</summary>
        public double VpCur { get; set; }

        public double TnCur { get; set; }

        /// <summary>The current controller's gain adaption to the chopper frequency.</summary>
        public double VpAdaptFchop { get; set; }

        /// <summary>Position controller gain in 1/s.</summary>
        public double VpPos { get; set; }

        /// <summary>Lets the step settle its result as it is left in the given direction.</summary>
        public void Leave(Step step, Navigation navigation)
        {
            step.RefreshResultWhenLeaving(navigation);
        }

        /// <summary>The offset of the variable that the drive's oscilloscope records, from its list <see cref="OscilloscopeSymbols"/>.</summary>
        public IResult<int> GetOscilloscopeSymbolOffset(string symbol)
        {
            if (this.oscilloscopeSymbols == null)
            {
                IResult<byte[]> file = this.ReadDeviceFile(OscilloscopeSymbols);
                if (file.HasError)
                {
                    return new Result<int>(0, file.ErrorObject);
                }

                this.oscilloscopeSymbols = Encoding.UTF8.GetString(file.ResultObject)
                    .Split('\n')
                    .Select(line => line.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries))
                    .Where(parts => parts.Length == 2)
                    .ToDictionary(parts => parts[0], parts => parts[1].StartsWith("0x", System.StringComparison.OrdinalIgnoreCase)
                        ? int.Parse(parts[1].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                        : int.Parse(parts[1], CultureInfo.InvariantCulture));
            }

            return this.oscilloscopeSymbols.TryGetValue(symbol, out int offset)
                ? new Result<int>(offset)
                : new Result<int>(0, string.Format(CultureInfo.InvariantCulture, "{0}: the oscilloscope knows no such variable", symbol));
        }

        /// <summary>Whether the drive has the parameter: its description lists it and the drive answers a read of it.</summary>
        internal bool HasParameter(IndexId indexId)
        {
            IParameter parameter = this.IndexParameterManager.GetParameter(this.Device, indexId);
            return parameter != null && !this.IndexParameterManager.Read(parameter).HasError;
        }

        /// <summary>A file of the drive, read over its open connection.</summary>
        internal IResult<byte[]> ReadDeviceFile(string path)
        {
            IConnection connection = SystemManager.GetService<IConnectionManager>().GetConnection(this.Device);
            IDeviceFileServicesAdapter files = connection != null && connection.IsOpen ? connection.Channel.CommunicationAdapter.GetDeviceFileServicesAdapter(connection) : null;
            return files == null
                ? new Result<byte[]>(null, string.Format(CultureInfo.InvariantCulture, "{0}: the drive is not connected", path))
                : files.ReadFile(connection, path, null).Result;
        }

        /// <summary>What the save dialog of a step's export offers.</summary>
        public class ExportSaveFileDialogInitialization
        {
            public string SuggestedFileName { get; set; }

            public string Filter { get; set; }
        }
    }
}
