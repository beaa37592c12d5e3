/*
 * Base of every commissioning page: a derived step keeps the Sequence it is given and reaches the
 * drive only through it. Each parameter lookup, read and write goes to the sequence's parameter
 * manager for the sequence's device. Read and Write look a parameter up first and turn a missing
 * one into an error result without calling the manager, so callers test HasError instead of
 * catching. On top of these sit helpers that decode the statusword, step the controlword through
 * its enable commands and unpack the uploaded oscilloscope recording into time courses. Changes to
 * Result, and to any property a derived step names, raise PropertyChanged, and this is how a view
 * or a waiting caller learns that a run has ended.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using CommissioningSequence.Logging;
using CommissioningSequence.Services;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Logging.Contracts;

// The steps (020, assembly CommissioningSequence.Steps) override internal members of Step.
[assembly: InternalsVisibleTo("CommissioningSequence.Steps")]

namespace CommissioningSequence
{
    /// <summary>
    /// A page of the commissioning sequence: it reads and writes the parameters of the sequence's drive (a CiA 402
    /// servo drive), drives its inverter and oscilloscope, and tells the view of its state and of the buttons it allows.
    /// </summary>
    public abstract class Step : INotifyPropertyChanged
    {
        /// <summary>The CiA 402 controlword, written to enable and disable the inverter.</summary>
        private static readonly IndexId Controlword = new IndexId(0x6040, 0);

        /// <summary>The speed controller's stability indicator: below 2 stable, 2 and 3 growing oscillation.</summary>
        private static readonly IndexId StabilityIndicator = new IndexId(0x2902, 0);

        /// <summary>The CiA 402 velocity actual value in rpm.</summary>
        private static readonly IndexId VelocityActualValue = new IndexId(0x606C, 0);

        // The drive's parameters that the steps read and write.
        public static readonly IndexId IndexId2604Sub0 = new IndexId(0x2604, 0);
        public static readonly IndexId IndexId2605Sub0 = new IndexId(0x2605, 0);
        public static readonly IndexId IndexId2606Sub0 = new IndexId(0x2606, 0);
        public static readonly IndexId IndexId2607Sub0 = new IndexId(0x2607, 0);
        public static readonly IndexId IndexId2609Sub2 = new IndexId(0x2609, 2);
        public static readonly IndexId IndexId2609Sub3 = new IndexId(0x2609, 3);
        public static readonly IndexId IndexId2609Sub4 = new IndexId(0x2609, 4);
        public static readonly IndexId IndexId2610Sub0 = new IndexId(0x2610, 0);
        public static readonly IndexId IndexId2611Sub0 = new IndexId(0x2611, 0);
        public static readonly IndexId IndexId2612Sub1 = new IndexId(0x2612, 1);
        public static readonly IndexId IndexId2612Sub2 = new IndexId(0x2612, 2);
        public static readonly IndexId IndexId2613Sub2 = new IndexId(0x2613, 2);
        public static readonly IndexId IndexId2613Sub3 = new IndexId(0x2613, 3);
        public static readonly IndexId IndexId2613Sub4 = new IndexId(0x2613, 4);
        public static readonly IndexId IndexId2616Sub0 = new IndexId(0x2616, 0);
        public static readonly IndexId IndexId2820Sub1 = new IndexId(0x2820, 1);
        public static readonly IndexId IndexId2824Sub0 = new IndexId(0x2824, 0);
        public static readonly IndexId IndexId2825Sub0 = new IndexId(0x2825, 0);
        public static readonly IndexId IndexId2831Sub0 = new IndexId(0x2831, 0);
        public static readonly IndexId IndexId2832Sub0 = new IndexId(0x2832, 0);
        public static readonly IndexId IndexId2837Sub1 = new IndexId(0x2837, 1);
        public static readonly IndexId IndexId2837Sub2 = new IndexId(0x2837, 2);
        public static readonly IndexId IndexId2837Sub5 = new IndexId(0x2837, 5);
        public static readonly IndexId IndexId2837Sub6 = new IndexId(0x2837, 6);
        public static readonly IndexId IndexId2900Sub1 = new IndexId(0x2900, 1);
        /// <summary>
        /// Read by Sequence's constructor into ParameterValuesRestoreList, with 2900:3, 2901, 2903,
        /// 2C44:11, 2942:1, 2C04:18, 2941, 2C04:19, 2C09:18 and the two saturation characteristics.
        /// </summary>
        public static readonly IndexId IndexId2900Sub2 = new IndexId(0x2900, 2);
        public static readonly IndexId IndexId2900Sub3 = new IndexId(0x2900, 3);
        public static readonly IndexId IndexId2901Sub0 = new IndexId(0x2901, 0);
        public static readonly IndexId IndexId2903Sub0 = new IndexId(0x2903, 0);
        public static readonly IndexId IndexId2904Sub0 = new IndexId(0x2904, 0);
        public static readonly IndexId IndexId2910Sub1 = new IndexId(0x2910, 1);
        public static readonly IndexId IndexId2921Sub1 = new IndexId(0x2921, 1);
        public static readonly IndexId IndexId2921Sub2 = new IndexId(0x2921, 2);
        public static readonly IndexId IndexId2921Sub3 = new IndexId(0x2921, 3);
        public static readonly IndexId IndexId2921Sub4 = new IndexId(0x2921, 4);
        /// <summary>
        /// Sequence's constructor probes this one to set TestMovementWithRampSupported.
        /// </summary>
        public static readonly IndexId IndexId2921Sub5 = new IndexId(0x2921, 5);
        /// <summary>
        /// Sequence's constructor probes this one to set SimParameterExists.
        /// </summary>
        public static readonly IndexId IndexId2923Sub1 = new IndexId(0x2923, 1);
        public static readonly IndexId IndexId2923Sub10 = new IndexId(0x2923, 10);
        public static readonly IndexId IndexId2923Sub11 = new IndexId(0x2923, 11);
        public static readonly IndexId IndexId2923Sub12 = new IndexId(0x2923, 12);
        public static readonly IndexId IndexId2923Sub13 = new IndexId(0x2923, 13);
        public static readonly IndexId IndexId2923Sub14 = new IndexId(0x2923, 14);
        public static readonly IndexId IndexId2923Sub17 = new IndexId(0x2923, 17);
        public static readonly IndexId IndexId2923Sub18 = new IndexId(0x2923, 18);
        public static readonly IndexId IndexId2923Sub19 = new IndexId(0x2923, 19);
        public static readonly IndexId IndexId2923Sub20 = new IndexId(0x2923, 20);
        public static readonly IndexId IndexId2923Sub21 = new IndexId(0x2923, 21);
        public static readonly IndexId IndexId2923Sub22 = new IndexId(0x2923, 22);
        public static readonly IndexId IndexId2923Sub23 = new IndexId(0x2923, 23);
        public static readonly IndexId IndexId2923Sub24 = new IndexId(0x2923, 24);
        public static readonly IndexId IndexId2923Sub29 = new IndexId(0x2923, 29);
        public static readonly IndexId IndexId2923Sub30 = new IndexId(0x2923, 30);
        public static readonly IndexId IndexId2923Sub31 = new IndexId(0x2923, 31);
        public static readonly IndexId IndexId2923Sub32 = new IndexId(0x2923, 32);
        public static readonly IndexId IndexId2923Sub33 = new IndexId(0x2923, 33);
        public static readonly IndexId IndexId2923Sub34 = new IndexId(0x2923, 34);
        public static readonly IndexId IndexId2923Sub35 = new IndexId(0x2923, 35);
        public static readonly IndexId IndexId2923Sub36 = new IndexId(0x2923, 36);
        public static readonly IndexId IndexId2923Sub50 = new IndexId(0x2923, 50);
        public static readonly IndexId IndexId2923Sub51 = new IndexId(0x2923, 51);
        public static readonly IndexId IndexId2923Sub52 = new IndexId(0x2923, 52);
        public static readonly IndexId IndexId2923Sub54 = new IndexId(0x2923, 54);
        public static readonly IndexId IndexId2923Sub55 = new IndexId(0x2923, 55);
        public static readonly IndexId IndexId2923Sub57 = new IndexId(0x2923, 57);
        public static readonly IndexId IndexId2923Sub58 = new IndexId(0x2923, 58);
        public static readonly IndexId IndexId2941Sub0 = new IndexId(0x2941, 0);
        public static readonly IndexId IndexId2942Sub1 = new IndexId(0x2942, 1);
        public static readonly IndexId IndexId2942Sub2 = new IndexId(0x2942, 2);
        public static readonly IndexId IndexId2943Sub0 = new IndexId(0x2943, 0);
        public static readonly IndexId IndexId2944Sub1 = new IndexId(0x2944, 1);
        public static readonly IndexId IndexId2944Sub2 = new IndexId(0x2944, 2);
        public static readonly IndexId IndexId2944Sub3 = new IndexId(0x2944, 3);
        public static readonly IndexId IndexId2944Sub4 = new IndexId(0x2944, 4);
        public static readonly IndexId IndexId2944Sub5 = new IndexId(0x2944, 5);
        public static readonly IndexId IndexId2944Sub6 = new IndexId(0x2944, 6);
        public static readonly IndexId IndexId2945Sub0 = new IndexId(0x2945, 0);
        public static readonly IndexId IndexId2980Sub0 = new IndexId(0x2980, 0);
        public static readonly IndexId IndexId2981Sub0 = new IndexId(0x2981, 0);
        public static readonly IndexId IndexId2C00Sub0 = new IndexId(0x2C00, 0);
        public static readonly IndexId IndexId2C02Sub3 = new IndexId(0x2C02, 3);
        /// <summary>
        /// Subindexes 1 to 17 of 0x2C04 are the same parameters that LsdSaturationCharacteristic
        /// lists; 18 and 19 lie outside it and are restored on their own.
        /// </summary>
        public static readonly IndexId IndexId2C04Sub1 = new IndexId(0x2C04, 1);
        public static readonly IndexId IndexId2C04Sub2 = new IndexId(0x2C04, 2);
        public static readonly IndexId IndexId2C04Sub3 = new IndexId(0x2C04, 3);
        public static readonly IndexId IndexId2C04Sub4 = new IndexId(0x2C04, 4);
        public static readonly IndexId IndexId2C04Sub5 = new IndexId(0x2C04, 5);
        public static readonly IndexId IndexId2C04Sub6 = new IndexId(0x2C04, 6);
        public static readonly IndexId IndexId2C04Sub7 = new IndexId(0x2C04, 7);
        public static readonly IndexId IndexId2C04Sub8 = new IndexId(0x2C04, 8);
        public static readonly IndexId IndexId2C04Sub9 = new IndexId(0x2C04, 9);
        public static readonly IndexId IndexId2C04Sub10 = new IndexId(0x2C04, 10);
        public static readonly IndexId IndexId2C04Sub11 = new IndexId(0x2C04, 11);
        public static readonly IndexId IndexId2C04Sub12 = new IndexId(0x2C04, 12);
        public static readonly IndexId IndexId2C04Sub13 = new IndexId(0x2C04, 13);
        public static readonly IndexId IndexId2C04Sub14 = new IndexId(0x2C04, 14);
        public static readonly IndexId IndexId2C04Sub15 = new IndexId(0x2C04, 15);
        public static readonly IndexId IndexId2C04Sub16 = new IndexId(0x2C04, 16);
        public static readonly IndexId IndexId2C04Sub17 = new IndexId(0x2C04, 17);
        public static readonly IndexId IndexId2C04Sub18 = new IndexId(0x2C04, 18);
        public static readonly IndexId IndexId2C04Sub19 = new IndexId(0x2C04, 19);
        public static readonly IndexId IndexId2C05Sub0 = new IndexId(0x2C05, 0);
        /// <summary>
        /// Sequence's constructor probes this one to set LsqExists. Subindexes 1 to 17 are the
        /// entries of LsqSaturationCharacteristic.
        /// </summary>
        public static readonly IndexId IndexId2C09Sub1 = new IndexId(0x2C09, 1);
        public static readonly IndexId IndexId2C09Sub2 = new IndexId(0x2C09, 2);
        public static readonly IndexId IndexId2C09Sub3 = new IndexId(0x2C09, 3);
        public static readonly IndexId IndexId2C09Sub4 = new IndexId(0x2C09, 4);
        public static readonly IndexId IndexId2C09Sub5 = new IndexId(0x2C09, 5);
        public static readonly IndexId IndexId2C09Sub6 = new IndexId(0x2C09, 6);
        public static readonly IndexId IndexId2C09Sub7 = new IndexId(0x2C09, 7);
        public static readonly IndexId IndexId2C09Sub8 = new IndexId(0x2C09, 8);
        public static readonly IndexId IndexId2C09Sub9 = new IndexId(0x2C09, 9);
        public static readonly IndexId IndexId2C09Sub10 = new IndexId(0x2C09, 10);
        public static readonly IndexId IndexId2C09Sub11 = new IndexId(0x2C09, 11);
        public static readonly IndexId IndexId2C09Sub12 = new IndexId(0x2C09, 12);
        public static readonly IndexId IndexId2C09Sub13 = new IndexId(0x2C09, 13);
        public static readonly IndexId IndexId2C09Sub14 = new IndexId(0x2C09, 14);
        public static readonly IndexId IndexId2C09Sub15 = new IndexId(0x2C09, 15);
        public static readonly IndexId IndexId2C09Sub16 = new IndexId(0x2C09, 16);
        public static readonly IndexId IndexId2C09Sub17 = new IndexId(0x2C09, 17);
        public static readonly IndexId IndexId2C09Sub18 = new IndexId(0x2C09, 18);
        public static readonly IndexId IndexId2C44Sub11 = new IndexId(0x2C44, 11);
        public static readonly IndexId IndexId2D40Sub1 = new IndexId(0x2D40, 1);
        public static readonly IndexId IndexId2DDFSub5 = new IndexId(0x2DDF, 5);
        public static readonly IndexId IndexId2DE0Sub15 = new IndexId(0x2DE0, 15);
        public static readonly IndexId IndexId2DE0Sub16 = new IndexId(0x2DE0, 16);
        public static readonly IndexId IndexId2DE0Sub18 = new IndexId(0x2DE0, 18);
        /// <summary>
        /// Sequence's constructor probes this one to set VpCurrentInfoExist.
        /// </summary>
        public static readonly IndexId IndexId2DE0Sub30 = new IndexId(0x2DE0, 30);
        public static readonly IndexId IndexId500ASub128 = new IndexId(0x500A, 128);
        public static readonly IndexId IndexId500ASub129 = new IndexId(0x500A, 129);
        public static readonly IndexId IndexId500ASub170 = new IndexId(0x500A, 170);
        public static readonly IndexId IndexId500ASub171 = new IndexId(0x500A, 171);
        public static readonly IndexId IndexId500ASub172 = new IndexId(0x500A, 172);
        public static readonly IndexId IndexId500ASub173 = new IndexId(0x500A, 173);
        /// <summary>
        /// Sequence's constructor sets AutoTunerOptGoalExist where either this one or 0x500D:175
        /// can be read.
        /// </summary>
        public static readonly IndexId IndexId500ASub175 = new IndexId(0x500A, 175);
        public static readonly IndexId IndexId500ASub176 = new IndexId(0x500A, 176);
        public static readonly IndexId IndexId500ASub177 = new IndexId(0x500A, 177);
        public static readonly IndexId IndexId500ASub178 = new IndexId(0x500A, 178);
        public static readonly IndexId IndexId500ASub179 = new IndexId(0x500A, 179);
        public static readonly IndexId IndexId500DSub128 = new IndexId(0x500D, 128);
        public static readonly IndexId IndexId500DSub129 = new IndexId(0x500D, 129);
        public static readonly IndexId IndexId500DSub170 = new IndexId(0x500D, 170);
        public static readonly IndexId IndexId500DSub171 = new IndexId(0x500D, 171);
        public static readonly IndexId IndexId500DSub172 = new IndexId(0x500D, 172);
        public static readonly IndexId IndexId500DSub173 = new IndexId(0x500D, 173);
        public static readonly IndexId IndexId500DSub175 = new IndexId(0x500D, 175);
        public static readonly IndexId IndexId500DSub176 = new IndexId(0x500D, 176);
        public static readonly IndexId IndexId500DSub177 = new IndexId(0x500D, 177);
        public static readonly IndexId IndexId500DSub178 = new IndexId(0x500D, 178);
        public static readonly IndexId IndexId500DSub179 = new IndexId(0x500D, 179);
        /// <summary>
        /// The statusword, read by ReadStatusword for the warning and inhibit checks.
        /// </summary>
        public static readonly IndexId IndexId6041Sub0 = new IndexId(0x6041, 0);
        public static readonly IndexId IndexId6042Sub0 = new IndexId(0x6042, 0);
        public static readonly IndexId IndexId6048Sub1 = new IndexId(0x6048, 1);
        public static readonly IndexId IndexId6048Sub2 = new IndexId(0x6048, 2);
        public static readonly IndexId IndexId6049Sub1 = new IndexId(0x6049, 1);
        public static readonly IndexId IndexId6049Sub2 = new IndexId(0x6049, 2);
        public static readonly IndexId IndexId6060Sub0 = new IndexId(0x6060, 0);
        public static readonly IndexId IndexId6061Sub0 = new IndexId(0x6061, 0);
        public static readonly IndexId IndexId6072Sub0 = new IndexId(0x6072, 0);
        public static readonly IndexId IndexId6073Sub0 = new IndexId(0x6073, 0);
        public static readonly IndexId IndexId608FSub1 = new IndexId(0x608F, 1);
        public static readonly IndexId IndexId60E0Sub0 = new IndexId(0x60E0, 0);
        public static readonly IndexId IndexId60E1Sub0 = new IndexId(0x60E1, 0);

        /// <summary>The step's monitor of drive parameters; a step initializes it with the sequence's drive.</summary>
        protected readonly ParameterMonitorComponent parameterMonitorComponent = new ParameterMonitorComponent();

        /// <summary>
        /// Changed only through the Result setter, so every change raises PropertyChanged.
        /// </summary>
        private StepResult result;

        /// <summary>
        /// Only derived steps construct a step. The sequence is stored unchecked: Log copes with a
        /// null sequence, but every parameter helper dereferences it.
        /// </summary>
        protected Step(Sequence sequence)
        {
            this.Sequence = sequence;
        }

        /// <summary>
        /// Raised synchronously on the thread that makes the change; the example's waiter sets its
        /// event from inside this call.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>State of a step's measurement or tuning.</summary>
        public enum Status
        {
            /// <summary>
            /// A step coming back to NotRunning is what the example program waits for after
            /// starting a run.
            /// </summary>
            NotRunning,
            Running,
            Calculating
        }

        /// <summary>The 17 points of the d-axis saturation characteristic of the stator inductance (0x2C04:1..17).</summary>
        public static IEnumerable<IndexId> LsdSaturationCharacteristic { get; } = Enumerable.Range(1, 17).Select(sub => new IndexId(0x2C04, sub)).ToList();

        /// <summary>The 17 points of the q-axis saturation characteristic, the lost-load table (0x2C09:1..17).</summary>
        public static IEnumerable<IndexId> LsqSaturationCharacteristic { get; } = Enumerable.Range(1, 17).Select(sub => new IndexId(0x2C09, sub)).ToList();

        public Sequence Sequence { get; }

        /// <summary>The outcome of the step's last run; null before any.</summary>
        public StepResult Result
        {
            get => this.result;
            protected set
            {
                this.result = value;
                // CallerMemberName supplies "Result" as the property name here.
                this.OnPropertyChanged();
            }
        }

        /// <summary>The sequence's log, each entry named after the step; null where the sequence has none.</summary>
        public ILog Log => this.Sequence?.Log == null ? null : new StepLog(this.Sequence.Log, this.GetType().Name);

        /// <summary>
        /// By default a step allows going backward, forward and closing, and it neither offers nor
        /// enables skip, export, details or import until a derived step overrides these.
        /// </summary>
        public virtual bool NavigateBackwardEnabled => true;

        public virtual bool NavigateForwardEnabled => true;

        public virtual bool CloseEnabled => true;

        public virtual bool SkipAvailable => false;

        public virtual bool SkipEnabled => false;

        public virtual bool ExportAvailable => false;

        public virtual bool ExportEnabled => false;

        public virtual bool DetailsAvailable => false;

        public virtual bool DetailsEnabled => false;

        public virtual bool ImportAvailable => false;

        public virtual bool ImportEnabled => false;

        /// <summary>Called when the step's page is shown.</summary>
        public virtual void Activate()
        {
        }

        /// <summary>The name and filter the save dialog of an export offers; null for a step without export.</summary>
        public virtual Sequence.ExportSaveFileDialogInitialization GetExportInitialization()
        {
            // Null tells the caller that there is no export to offer a dialog for.
            return null;
        }

        /// <summary>Writes the step's data to a file.</summary>
        public virtual void Export(string targetFilePath)
        {
        }

        /// <summary>Reads the step's data from a file written by <see cref="Export"/>.</summary>
        public virtual void Import(string sourceFilePath, AnnounceImportDeveloperMessage announceImportDeveloperMessage)
        {
        }

        /// <summary>Called by the sequence when the step is left in the given direction.</summary>
        internal virtual void RefreshResultWhenLeaving(Sequence.Navigation navigation)
        {
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call does nothing while no handler is subscribed.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Whether the drive has the parameter: its description lists it and the drive answers a read of it.</summary>
        protected bool HasParameter(IndexId indexId)
        {
            // Each call reads the drive through Sequence.HasParameter, so it costs a round trip
            // every time; only the flags Sequence sets in its constructor are kept.
            return this.Sequence.HasParameter(indexId);
        }

        /// <summary>The drive's parameter; null where its description has none.</summary>
        protected IParameter GetParameter(IndexId indexId)
        {
            // Only looks the parameter up for the sequence's device; the drive itself is read by
            // Read.
            return this.Sequence.IndexParameterManager.GetParameter(this.Sequence.Device, indexId);
        }

        protected IResult<IParameterResult> Read(IndexId indexId)
        {
            IParameter parameter = this.GetParameter(indexId);
            if (parameter == null)
            {
                // A missing parameter gives the message "<indexId>: the drive has no such
                // parameter", and the manager is not called.
                return new Result<IParameterResult>(null, UnknownParameter(indexId));
            }

            IParameterResult read = this.Sequence.IndexParameterManager.Read(parameter);
            // The read result is kept together with its own Error, so the wrapper carries a failed
            // read as well as a failed lookup.
            return new Result<IParameterResult>(read, read.Error);
        }

        /// <summary>Reads the parameters; the result has an error only where the drive has no such parameter, each read its own.</summary>
        protected IResult<IEnumerable<IParameterResult>> Read(List<IndexId> indexIds)
        {
            // Every id is looked up before anything is read. IndexOf(null) finds the first missing
            // one: for ids A, B, C with B unknown it gives 1, the error names B, and none of the
            // three is read.
            List<IParameter> parameters = indexIds.Select(this.GetParameter).ToList();
            int unknown = parameters.IndexOf(null);
            if (unknown >= 0)
            {
                return new Result<IEnumerable<IParameterResult>>(null, UnknownParameter(indexIds[unknown]));
            }

            // A failed read of a single parameter is not raised into this wrapper, so each result
            // has to be checked on its own.
            return new Result<IEnumerable<IParameterResult>>(this.Sequence.IndexParameterManager.Read(parameters));
        }

        /// <summary>Writes the value, converted to the parameter's data type.</summary>
        protected IResult<IParameterResult> Write(IndexId indexId, object value)
        {
            IParameter parameter = this.GetParameter(indexId);
            if (parameter == null)
            {
                return new Result<IParameterResult>(null, UnknownParameter(indexId));
            }

            // CreateParameterValue converts the value to the parameter's data type, and the
            // overload below then writes it.
            return this.Write(this.Sequence.IndexParameterManager.CreateParameterValue(parameter, value));
        }

        protected IResult<IParameterResult> Write(IParameterValue parameterValue)
        {
            IParameterResult written = this.Sequence.IndexParameterManager.Write(parameterValue);
            // As with Read, the write's own Error travels with its result.
            return new Result<IParameterResult>(written, written.Error);
        }

        /// <summary>The number of a line "name = number" of an export file, or of a line holding only the number.</summary>
        protected double ExtractDoubleValue(string line)
        {
            // Where the line has no '=', LastIndexOf gives -1, so Substring(0) keeps the whole
            // line. Otherwise only the text after the last '=' is parsed: "a = b = 1.5" gives 1.5
            // where the regional decimal separator is '.'. double.Parse throws on anything that is
            // not a number.
            return double.Parse(line.Substring(line.LastIndexOf('=') + 1).Trim(), NumberStyles.Float, CultureSettings.RegionalSettings);
        }

        /// <summary>The speed controller's stability indicator (0x2902); -1 where it cannot be read.</summary>
        protected int GetStabIndicator()
        {
            IResult<IParameterResult> read = this.Read(StabilityIndicator);
            // -1 stands for an unreadable indicator, for example a parameter the drive lacks.
            return read.HasError ? -1 : Convert.ToInt32(read.ResultObject.ParameterValue.Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The drive's warning state from its statusword: <see cref="WarnState.TripActive"/> while the fault bit (3) is
        /// set, 1 for the warning bit (7), else 0; -1 where the statusword cannot be read.
        /// </summary>
        protected int GetWarnState()
        {
            int statusword = this.ReadStatusword();
            // The fault bit is tested first, so a statusword with both bits set, such as 0x0088,
            // gives TripActive. 0x0080 gives 1 and 0x0027 gives 0.
            return statusword < 0 ? -1 : (statusword & 0x0008) != 0 ? WarnState.TripActive : (statusword & 0x0080) != 0 ? 1 : 0;
        }

        /// <summary>Whether the inverter is inhibited: the statusword does not report "operation enabled" (bit 2).</summary>
        protected bool ControllerIsInhibited()
        {
            int statusword = this.ReadStatusword();
            // An unreadable statusword (-1) counts as not inhibited. For example, 0x0027 has bit 2
            // set and gives false, while 0x0021 gives true.
            return statusword >= 0 && (statusword & 0x0004) == 0;
        }

        /// <summary>
        /// Enables the inverter through the CiA 402 controlword (shutdown, switch on, enable operation). The drive opens
        /// a holding brake (<paramref name="brakeInUse"/>, 0x2820:1 = 1) itself when the operation is enabled.
        /// </summary>
        protected IResult EnableInverter(bool brakeInUse)
        {
            // Sent in CiA 402 order: shutdown to ready to switch on, switch on, then enable
            // operation. The first failed write is returned at once and the later commands are not
            // sent, which can leave the drive in an intermediate state.
            foreach (ushort command in new ushort[] { 0x0006, 0x0007, 0x000F })
            {
                IResult<IParameterResult> written = this.Write(Controlword, command);
                if (written.HasError)
                {
                    return written;
                }
            }

            // Success means that all three writes went through; the statusword is not read back to
            // confirm operation enabled.
            return new Result();
        }

        /// <summary>Inhibits the inverter: the controlword's shutdown command switches the power stage off.</summary>
        protected void DisableInverter()
        {
            // The write's result is discarded, so a caller that needs to know the state can check
            // it afterwards with ControllerIsInhibited.
            this.Write(Controlword, (ushort)0x0006);
        }

        /// <summary>
        /// Whether the oscilloscope is still recording: the low four bits of its state (0x2616) are 2 or 6, the states
        /// in which it cannot be parameterized.
        /// </summary>
        protected bool CheckOscIsRunning()
        {
            IResult<IParameterResult> read = this.Read(IndexId2616Sub0);
            // The raw DeviceValue is masked, and an unreadable state counts as 0, that is, not
            // running. For example, 0x26 masks to 6 and counts as running; 0x13 masks to 3 and
            // does not.
            int state = read.HasError ? 0 : Convert.ToInt32(read.ResultObject.ParameterValue.DeviceValue, CultureInfo.InvariantCulture) & 0xF;
            return state == 2 || state == 6;
        }

        /// <summary>
        /// Uploads the oscilloscope's recording (<see cref="Sequence.OscilloscopeRecording"/>) into one time course per
        /// channel. The recording holds its samples one after the other, each the channels' values in turn, every value
        /// a little-endian signed integer of its channel's width in bytes; from <paramref name="firstSample"/> on the
        /// samples are taken. Throws where the upload fails.
        /// </summary>
        protected void StoreScopeData(double[][] timeCourses, int channels, int valuesPerSample, int widthChannel1, int widthChannel2, int widthChannel3, int firstSample)
        {
            // Sequence.ReadDeviceFile returns an error where the drive is not connected, and that
            // error ends up in the IOException below.
            IResult<byte[]> recording = this.Sequence.ReadDeviceFile(Sequence.OscilloscopeRecording);
            if (recording.HasError)
            {
                throw new IOException(string.Format(CultureInfo.InvariantCulture, "{0}: {1}", Sequence.OscilloscopeRecording, recording.ErrorObject));
            }

            // channels must lie between 1 and 3, since only three widths exist and widths[channel]
            // is indexed below. timeCourses needs at least that many slots.
            int[] widths = new[] { widthChannel1, widthChannel2, widthChannel3 }.Take(channels).ToArray();
            // For example, with widths 2, 4, 2 and one value per sample a sample spans 8 bytes;
            // with two values per sample it spans 16. Widths must be positive, because a width of
            // 0 makes the division below fail.
            int sampleWidth = widths.Sum() * valuesPerSample;
            // For example, 8000 bytes at 8 bytes a sample give 1000 samples, or 990 from
            // firstSample 10. A trailing partial sample is dropped by the integer division, and a
            // firstSample past the end gives 0 through Max, so the arrays come out empty.
            int samples = Math.Max(recording.ResultObject.Length / sampleWidth - firstSample, 0);
            for (var channel = 0; channel < channels; channel++)
            {
                // Each channel's array is replaced, not filled in place, and holds valuesPerSample
                // values for every sample.
                timeCourses[channel] = new double[samples * valuesPerSample];
            }

            // Skips firstSample whole samples of the recording.
            int offset = firstSample * sampleWidth;
            for (var sample = 0; sample < samples; sample++)
            {
                for (var channel = 0; channel < channels; channel++)
                {
                    // Within a sample, a channel's values lie next to each other. With widths 2
                    // and 4 and two values, bytes 0–1 and 2–3 belong to channel 1 and bytes 4–7
                    // and 8–11 to channel 2.
                    for (var value = 0; value < valuesPerSample; value++)
                    {
                        timeCourses[channel][sample * valuesPerSample + value] = SignedValue(recording.ResultObject, offset, widths[channel]);
                        offset += widths[channel];
                    }
                }
            }
        }

        /// <summary>Whether the motor stands still: the velocity actual value (0x606C) lies within ±<paramref name="speedWindow"/> rpm.</summary>
        protected bool Is_Stopped(int speedWindow)
        {
            IResult<IParameterResult> read = this.Read(VelocityActualValue);
            // The window is inclusive: with speedWindow 5, -5 rpm counts as stopped and 6 rpm does
            // not. An unreadable speed counts as moving.
            return !read.HasError && Math.Abs(Convert.ToDouble(read.ResultObject.ParameterValue.Value, CultureInfo.InvariantCulture)) <= speedWindow;
        }

        /// <summary>Hands the results of the parameter that the step's monitor reads to the handler.</summary>
        protected void RegisterParameterResultNotificationHandler(IndexId indexId, EventHandler<ParameterResultEventArgs> handler)
        {
            // Handlers may be registered before the monitor is initialized; handlers for the same
            // id are combined, and none is called until Initialize starts polling.
            this.parameterMonitorComponent.Register(indexId, handler);
        }

        private static string UnknownParameter(IndexId indexId)
        {
            // The IndexId is formatted through its ToString.
            return string.Format(CultureInfo.InvariantCulture, "{0}: the drive has no such parameter", indexId);
        }

        private static double SignedValue(byte[] data, int offset, int width)
        {
            long value = 0;
            for (var i = width - 1; i >= 0; i--)
            {
                // Going from the highest byte down and shifting left each time leaves data[offset]
                // as the lowest byte, which makes the value little-endian.
                value = (value << 8) | data[offset + i];
            }

            int unused = 64 - 8 * width;
            // Shifting the top byte to bit 63 and back arithmetically extends the sign. For
            // example, width 2 with bytes FE FF gives 0xFFFE, which turns into -2. width must lie
            // between 1 and 8, and at 8 the shift is 0.
            return (value << unused) >> unused;
        }

        private int ReadStatusword()
        {
            IResult<IParameterResult> read = this.Read(IndexId6041Sub0);
            // -1 marks an unreadable statusword; GetWarnState tests for a negative value and
            // ControllerIsInhibited for a non-negative one.
            return read.HasError ? -1 : Convert.ToInt32(read.ResultObject.ParameterValue.Value, CultureInfo.InvariantCulture);
        }
    }
}
