/*
 * Runs the current-controller step of a commissioning sequence. It excites the drive, records two
 * current signals with the device oscilloscope, turns them into a measured frequency response,
 * fits a second-order model with dead time to it and, depending on the chosen option, computes a
 * new proportional gain and writes it to the device. StartOptimization hands
 * OptimizeCurrentControl to a worker thread, which writes option-specific parameters, optionally
 * identifies the saturation characteristic, and then calls MeasureBodeData,
 * FitBodeCurrentControlLoop and CalcOptGain in that order. Import fills the same curve and
 * time-course arrays from a text file written by Export and then makes a similar gain decision.
 * The measured arrays, the fitted times in Sequence.FittingResult and Result are shared state that
 * later calls read, so a fit must follow a measurement or an import, and parameters bent for a
 * measurement are read first and written back afterwards.
 */
using CommissioningSequence.Logging;
using CommissioningSequence.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CommissioningSequence.Steps
{
    using CommissioningSequence.Tools;
    using System.Numerics;

    using Lanrovel.Engineering;
    using Lanrovel.Engineering.ApplicationController.Contracts.Services;
    using Lanrovel.Engineering.Communication.Contracts.Statistics;
    using Lanrovel.Engineering.ConnectionManager.Contracts.Model;
    using Lanrovel.Engineering.GciManager.Contracts.Models;
    using Lanrovel.Engineering.Parameter.Contracts.Model;
    using Lanrovel.Logging.Contracts;

    /// <summary>
    /// Step whose UI state is driven by StatusAndProgress and Result. Back, close, export, import
    /// and details are locked while a run is active, start needs an idle step with a chosen option,
    /// and forward navigation additionally needs a Successful result.
    /// </summary>
    public class CurrentCtrlStep : Step
    {
        /// <summary>
        /// Immutable snapshot of the run state pushed to the UI. A new instance is created for
        /// every report, and the two Ixt values are passed only by WaitForIxt while it waits for
        /// the Ixt value to fall below its level.
        /// </summary>
        public class StateAndProgress
        {
            public StateAndProgress(Status status, RunningStateDetail runningStateDetail = RunningStateDetail.Unspecific, int? ixtActualValue = null, int? ixtThresholdValue = null)
            {
                this.Status = status;
                this.RunningStateDetail = runningStateDetail;
                this.IxtActualValue = ixtActualValue;
                this.IxtThresholdValue = ixtThresholdValue;
            }

            public Status Status { get; }
            public RunningStateDetail RunningStateDetail { get; }
            public int? IxtActualValue { get; }
            public int? IxtThresholdValue { get; }

            /// <summary>
            /// Shows only Status; the running detail and the Ixt values are left out of the text.
            /// </summary>
            public override string ToString()
            {
                return $"[{nameof(Status)}={this.Status}]";
            }
        }

        /// <summary>
        /// Chooses how OptimizeCurrentControl configures the drive. FasterAndNoisier and
        /// VeryFastAndLittleLouder also run the saturation identification. NoOptimizing and
        /// NotInitialized restore backed-up values and never write a new gain. Simulation is forced
        /// when the sim parameters exist and 2923.1 reads above zero.
        /// </summary>
        public enum CurrentCtrlOption
        {
            NotInitialized,
            NoOptimizing,
            RobustAndSilent,
            FasterAndNoisier,
            VeryFastAndLittleLouder,
            Simulation
        }

        /// <summary>
        /// Refines Status.Running for the UI: UploadingFile is reported just before the Bode
        /// measurement starts, and WaitingForIxt while WaitForIxt polls the Ixt value.
        /// </summary>
        public enum RunningStateDetail
        {
            Unspecific,
            UploadingFile,
            WaitingForIxt
        }

        /// <summary>
        /// Set by GetBodeTimeCourse when scope data was stored and cleared on timeout or device
        /// fault; Import sets it unconditionally after reading. MeasureBodeData stops with
        /// FileUploadFailed while it is false.
        /// </summary>
        public bool BodeDataAvailable { get; private set; }
        /// <summary>
        /// Mirrors Converged of the most recent FitBodeCurrentControlLoop call, including the refit
        /// that follows a newly written gain.
        /// </summary>
        public bool FittingSuccessful { get; private set; }

        /// <summary>
        /// Row 0 holds frequencies in Hz, rows 1 and 2 the gain in dB and the phase as produced by
        /// CalculateBodeFFT or read by Import. All rows share one length, and
        /// FitBodeCurrentControlLoop, Search3dBFrequency and Export index them in parallel.
        /// </summary>
        public double[][] FrequencyCurveMeasured { get; }
        /// <summary>
        /// Model response at the measured frequencies, same row layout as the measured curve; the
        /// rows stay zero-filled when the fit did not converge.
        /// </summary>
        public double[][] FrequencyCurveFitted { get; }
        /// <summary>
        /// Seventeen-point characteristic: X is the current grid i * 0.0625 * maxCurrent for i = 0
        /// to 16, so it spans 0 to maxCurrent, and Y holds the matching values read from the device
        /// or taken from the restore list.
        /// </summary>
        public double[] LsdCharacteristicX { get; }
        public double[] LsdCharacteristicY { get; }
        /// <summary>
        /// Same 17-point layout as the d-part. When the device has no q-part, Activate fills X with
        /// the same grid and Y with zeros.
        /// </summary>
        public double[] LsqCharacteristicX { get; }
        public double[] LsqCharacteristicY { get; }
        /// <summary>
        /// Copy of Sequence.LsqExists taken when the step is activated.
        /// </summary>
        public bool LsqExist { get; private set; }

        /// <summary>
        /// Changing the option resets Result to NotInitialized, so the step has to be run again
        /// before forward navigation is enabled; assigning the current value changes nothing and
        /// raises no event.
        /// </summary>
        public CurrentCtrlOption Option
        {
            get => this.option;

            set
            {
                if (this.option == value)
                {
                    return;
                }

                this.option = value;
                this.Result = new StepResult(ResultValue.NotInitialized);
                this.OnPropertyChanged(nameof(this.Option));
            }
        }

        /// <summary>
        /// Compared by reference, so every new StateAndProgress instance raises PropertyChanged
        /// even when its values equal the old ones.
        /// </summary>
        public StateAndProgress StatusAndProgress
        {
            get => this.statusAndProgress;

            set
            {
                if (ReferenceEquals(this.statusAndProgress, value))
                {
                    return;
                }

                this.statusAndProgress = value;
                this.OnPropertyChanged(nameof(this.StatusAndProgress));
            }
        }

        /// <summary>
        /// Becomes true when the proposed gain differs from the current one by more than 1 %.
        /// Import and OptimizeCurrentControl assign the backing field directly, so their changes
        /// raise no PropertyChanged.
        /// </summary>
        public bool VpShouldChanged
        {
            get => this.vpShouldChanged;

            set
            {
                if (this.vpShouldChanged == value)
                {
                    return;
                }

                this.vpShouldChanged = value;
                this.OnPropertyChanged(nameof(this.VpShouldChanged));
            }
        }

        /// <summary>
        /// Gain proposed by the last Import or OptimizeCurrentControl run, possibly clamped to the
        /// parameter's high limit; negative when CalcOptGain could not derive positive model terms.
        /// </summary>
        public double VpOptRes { get; private set; }

        /// <summary>
        /// Gain in place before a changed gain was proposed; assigned only when VpOptRes differs
        /// from it by more than 1 %.
        /// </summary>
        public double VvpOptOrg { get; private set; }

        /// <summary>
        /// Back, close, export, import and details all depend on Status, which Import and
        /// OptimizeCurrentControl hold at Running for their whole duration.
        /// </summary>
        public override bool NavigateBackwardEnabled => this.StatusAndProgress.Status != Status.Running;

        public override bool NavigateForwardEnabled => (this.StatusAndProgress.Status != Status.Running) && (this.Result.Value == ResultValue.Successful);

        public override bool CloseEnabled => this.StatusAndProgress.Status != Status.Running;

        /// <summary>
        /// Start needs an idle step and a chosen option other than NotInitialized.
        /// </summary>
        public bool StartEnabled => (this.StatusAndProgress.Status == Status.NotRunning) && (this.Option != CurrentCtrlOption.NotInitialized);

        /// <summary>
        /// Export is offered only after a measurement that returned no error and is hidden again
        /// when an import replaced the data; OptimizeCurrentControl clears the import flag after
        /// its fit.
        /// </summary>
        public override bool ExportAvailable => (this.measureBodeDataResult != null) && !this.measureBodeDataResult.HasError && !this.imported;

        public override bool DetailsAvailable => true;

        public override bool ExportEnabled => this.StatusAndProgress.Status == Status.NotRunning;

        public override bool DetailsEnabled => this.StatusAndProgress.Status == Status.NotRunning;

        public override bool ImportAvailable => this.Sequence.ImportPermitted;

        public override bool ImportEnabled => this.StatusAndProgress.Status == Status.NotRunning;

        /// <summary>
        /// Sample period in microseconds as Export and CalculateBodeFFT use it: 62.5 µs means 1e6 /
        /// 62.5 = 16000 samples per second.
        /// </summary>
        private const double SampleRate = 62.5;
        /// <summary>
        /// Result of the last MeasureBodeData call; null until a measurement has run, which keeps
        /// Export hidden.
        /// </summary>
        private IResult measureBodeDataResult;
        private bool imported;
        /// <summary>
        /// Set only when Activate reads 2C05.0 successfully on a device without q-part; in every
        /// other case the characteristics are read again on each activation.
        /// </summary>
        private bool lssSaturationCharacteristicAlreadyKnown;
        /// <summary>
        /// Scope samples: CalculateBodeFFT reads index 0 as input and index 1 as output, Export
        /// writes index 1 as setpoint column and index 0 as actual column, and Import fills index 2
        /// with ones.
        /// </summary>
        private readonly double[][] timeCourse = new double[3][];
        private CurrentCtrlOption option;
        private StateAndProgress statusAndProgress;
        private bool vpShouldChanged;

        /// <summary>
        /// The characteristic arrays and the outer curve arrays are created once and never
        /// replaced, so references handed out through these properties stay valid; the curve rows
        /// inside them are swapped per measurement or import.
        /// </summary>
        public CurrentCtrlStep(Sequence sequence) : base(sequence)
        {
            if (sequence?.Device != null)
            {
                this.parameterMonitorComponent.Initialize(sequence.Device);
            }

            // Starting at NotRunning makes the navigation and start properties readable before any
            // run.
            this.StatusAndProgress = new StateAndProgress(Status.NotRunning);
            this.FrequencyCurveMeasured = new double[3][];
            this.FrequencyCurveFitted = new double[3][];
            this.LsdCharacteristicX = new double[17];
            this.LsdCharacteristicY = new double[17];
            this.LsqCharacteristicX = new double[17];
            this.LsqCharacteristicY = new double[17];
        }

        /// <summary>
        /// Loads the saturation characteristics when the step becomes active. A failed d- or q-part
        /// read is not reported here; the arrays keep whatever was written before the failure.
        /// </summary>
        public override void Activate()
        {
            base.Activate();

            if (!this.lssSaturationCharacteristicAlreadyKnown)
            {
                // get LSS saturation characteristic
                this.GetLsdSaturationCharacteristic(false);
                this.LsqExist = this.Sequence.LsqExists;
                if (this.Sequence.LsqExists)
                {
                    this.GetLsqSaturationCharacteristic(false);
                }
                else
                {
                    // Without a q-part the value of 2C05.0 serves as maximum current for a
                    // placeholder q grid.
                    var ixtThreshold = this.Read(IndexId2C05Sub0);
                    double maxCurrent;
                    if (ixtThreshold.HasError)
                    {
                        this.Log?.Create()
                            .Level(LogLevel.Warning)
                            .Text("Getting Lss max current was not successful.")
                            .Write();
                        // A failed read falls back to 1.0 and leaves the already-known flag false,
                        // so the next activation tries again.
                        maxCurrent = 1.0; // G712H/P001-2 als default
                    }
                    else
                    {
                        maxCurrent = Convert.ToDouble(ixtThreshold.ResultObject.ParameterValue.Value);
                        this.lssSaturationCharacteristicAlreadyKnown = true;
                    }

                    // Example: maxCurrent 4.0 gives X = 0, 0.25, 0.5 … 4.0, with every Y at zero.
                    for (var i = 0; i < 17; i++)
                    {
                        this.LsqCharacteristicX[i] = (double)i * .0625 * maxCurrent;
                        this.LsqCharacteristicY[i] = 0.0;
                    }
                }
            }
        }

        public override Sequence.ExportSaveFileDialogInitialization GetExportInitialization()
        {
            return new Sequence.ExportSaveFileDialogInitialization
            {
                SuggestedFileName = $@"CurrentControl_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
                Filter = "(*.txt)|*.txt"
            };
        }

        /// <summary>
        /// Writes a text file in format V07: version line, two identifier lines, a header of drive
        /// and fit values, a dash line, the point count and rows of the measured frequency curve, a
        /// second dash line, then the time-course count and rows. Import reads the header by
        /// position, not by label, so a header line added or removed here has to be matched there
        /// under a new version number.
        /// </summary>
        public override void Export(string targetFilePath)
        {
            // Exceptions while writing reach the caller; finally still flushes and closes the
            // writer.
            StreamWriter sr = null;
            try
            {
                // false means an existing file is overwritten, not appended to.
                sr = new StreamWriter(targetFilePath, false);

                // The time course must have been measured or imported first. With timeCourse[0]
                // null this throws, and the export is abandoned.
                int ttLength = this.timeCourse[0].Length;
                // Time axis in seconds: ttTime[i] = i * 62.5e-6, so i = 2 gives 125 µs.
                double[] ttTime = new double[ttLength];
                for (var i = 0; i < ttLength; i++)
                {
                    ttTime[i] = (double)i * SampleRate * 1e-6; //time in s
                }

                //Version der Datei
                sr.WriteLine("V07");
                //1. Wo kommen die Daten her?
                sr.WriteLine("CurrentLoop");
                //2. Welches Device?
                sr.WriteLine("HFMFE");
                //3. Die allgemeinen Antriebsinformationen
                sr.WriteLine("N_rated [rpm] = {0}", this.Sequence.RatedSpeed);
                sr.WriteLine("M_rated [Nm] = {0}", this.Sequence.RatedTorque);
                // Fixed values, not taken from the sequence: 0.1 * 100 writes 10 as excitation,
                // and the offset is 0.
                sr.WriteLine("M_excitation [%] = {0}", 0.1 * 100.0);
                sr.WriteLine("M_Offset [%] = {0}", 0.0);
                sr.WriteLine("SampleTime [µs] = {0}", SampleRate);
                sr.WriteLine("Vp_Drz [Nm/rpm] = {0}", this.Sequence.VpDrz);
                sr.WriteLine("Tn_Drz [ms] = {0}", this.Sequence.TnDrz);
                sr.WriteLine("Tv_Drz [ms] = {0}", this.Sequence.TvDrz);
                sr.WriteLine("Tfilt_Drz [ms] = {0}", this.Sequence.TFilterDrz);
                sr.WriteLine("Vp_Cur [V/A] = {0}", this.Sequence.VpCur);
                sr.WriteLine("Tn_Cur [ms] = {0}", this.Sequence.TnCur);
                sr.WriteLine("Vp_Pos [1/s] = {0}", this.Sequence.VpPos);
                sr.WriteLine("ChopFrequency = " + this.Sequence.FChop);
                sr.WriteLine("SW-Version = " + this.Sequence.SwVersion);
                //4. Offline-Informationen
                sr.WriteLine("SampleTime2 [µs] = {0}", 2000.0);
                // Fit times are kept in seconds and written in microseconds with one decimal; Th
                // further down is written in milliseconds.
                sr.WriteLine("Stromreg. Ttot [µs] = {0:F1}",
                    this.Sequence.FittingResult.Tsi * 1000000);
                sr.WriteLine("Stromreg. T1 [µs] = {0:F1}",
                    this.Sequence.FittingResult.T1 * 1000000);
                sr.WriteLine("Stromreg. T2 [µs] = {0:F1}",
                    this.Sequence.FittingResult.T2 * 1000000);
                sr.WriteLine("J-Motor [kg m^2] = {0}", this.Sequence.InertiaMotor);
                sr.WriteLine("I_rated [A] = {0:F1}",
                    this.Sequence.RatedCurrent);
                sr.WriteLine("Iq_rated [A] = {0:F3}",
                    this.Sequence.RatedCurrent4Torque);
                sr.WriteLine("Th [ms] = {0:F1}",
                    this.Sequence.FittingResult.Th * 1000);
                sr.WriteLine("Streckentyp = {0}", FitErgebnis.NON_MECHANIK);
                sr.WriteLine("Erste Resonanzfrequenz [Hz] = {0:F3}",
                    this.Sequence.FittingResult.Resonanz.Freq_max1);
                sr.WriteLine("Zweite Resonanzfrequenz [Hz] = {0:F3}",
                    this.Sequence.FittingResult.Resonanz.Freq_max2);
                sr.WriteLine("Erste Anti-Resonanzfrequenz [Hz] = {0:F3}",
                    this.Sequence.FittingResult.Resonanz.Freq_min1);
                sr.WriteLine("Zweite Anti-Resonanzfrequenz [Hz] = {0:F3}",
                    this.Sequence.FittingResult.Resonanz.Freq_min2);
                //5. Drehzahlregler Werte
                sr.WriteLine("Drehzahlreg. Ttot [µs] = {0:F1}",
                    this.Sequence.DrzTot * 1000000);
                sr.WriteLine("Drehzahlreg. T1 [µs] = {0:F1}",
                    this.Sequence.DrzT1 * 1000000);
                sr.WriteLine("Drehzahlreg. T2 [µs] = {0:F1}",
                    this.Sequence.DrzT2 * 1000000);
                // Last header line; Import reads it only from version 7 files, where it replaces
                // the factor derived from the chop frequency line.
                sr.WriteLine("VpAdaptFchop = {0:F3}",
                    this.Sequence.VpAdaptFchop);
                sr.WriteLine("--------------------------------------------------------------------------------------------");

                // Daten
                // A. Frequenzgang
                int fcLength = this.FrequencyCurveMeasured[0].Length;
                // The point count precedes the rows; Import sizes its arrays from it and uses it
                // to find where the frequency rows end and the dash line sits.
                sr.WriteLine("{0}", fcLength);
                // B.  f [Hz]        Mag [dB]        Phase [°]
                for (var i = 0; i < fcLength; i++)
                {
                    // Tab-separated fixed-width columns; Import splits on tabs, so the column
                    // order frequency, row 1, row 2 has to stay as it is.
                    sr.WriteLine("{0,12:F7}\t{1,12:F7}\t{2,12:F7}",
                        this.FrequencyCurveMeasured[0][i],
                        this.FrequencyCurveMeasured[1][i],
                        this.FrequencyCurveMeasured[2][i]);
                }

                sr.WriteLine("--------------------------------------------------------------------------------------------");
                // Ergebnisse
                if (this.timeCourse[0] == null)
                {
                    fcLength = 0;
                    sr.WriteLine("{0}", fcLength);
                    sr.WriteLine("Keine Daten vorhanden.\n");
                }
                else
                {
                    fcLength = this.timeCourse[0].Length;
                    sr.WriteLine("{0}", fcLength);
                    //     t_soll[s]  isq_soll [dmA]        t[s]   isq_ist [dmA]
                    for (var i = 0; i < fcLength; i++)
                    {
                        // Four columns with the time written twice; Import reads only columns 1
                        // and 3 and rebuilds no time axis.
                        sr.WriteLine("{0,9:F7}\t{1,13:F0}\t{2,9:F7}\t{3,13:F0}",
                            ttTime[i],
                            this.timeCourse[1][i],
                            ttTime[i],
                            this.timeCourse[0][i]);
                    }
                }
            }
            finally
            {
                if (sr != null)
                {
                    sr.Flush();
                    sr.Close();
                }
            }
        }

        /// <summary>
        /// Reads a file from Export or a headerless variant, then fits it and makes the gain
        /// decision, including writing a new gain to the device when the option allows, but without
        /// the clamp and second measurement of a live run. A first line starting with V carries a
        /// version and a header; otherwise the first line is the frequency point count itself.
        /// After that, lineCounter numbers the remaining lines: 0 to count − 1 are frequency rows,
        /// count is the dash line, count + 1 the time-course size and later lines time samples.
        /// </summary>
        public override void Import(string sourceFilePath, AnnounceImportDeveloperMessage announceImportDeveloperMessage)
        {
            StreamReader sr = null;
            char[] separator = { '\t' };
            // -1 marks that the first line has not been handled yet.
            int lineCounter = -1;

            int curveLength = 0, timeCourseLength = 0;
            // Defaults for a headerless file, where no gain or time line exists: gain 0 and time
            // 0.1.
            double freqRespGain = 0.0;
            double freqRespSampleTime = 0.1;
            try
            {
                // Running locks navigation, export and import while the file is read; the finally
                // block resets it on every exit.
                this.StatusAndProgress = new StateAndProgress(Status.Running);
                sr = new StreamReader(sourceFilePath, false);

                while (!sr.EndOfStream)
                {
                    var lineString = sr.ReadLine();
                    if (lineString == null)
                    {
                        continue;
                    }

                    // Each line is split three ways up front: the whole line as one element, at
                    // most three fields for frequency rows, and up to twenty fields for
                    // time-course rows.
                    var lineData = lineString.Split(separator, 1);
                    var stringData = lineString.Split(separator, 3);
                    var importData = lineString.Split(separator, 20);

                    //read a file
                    if (lineCounter == -1)
                    {
                        double[] bodeFrequency, bodeGain, bodePhase;
                        // An empty first line makes this index throw, which ends the import as an
                        // internal fault.
                        if (lineString[0] == 'V')
                        {
                            lineString = lineString.Substring(1);
                            // Everything after the V has to parse as an integer, e.g. V07 gives
                            // version 7; the version decides how many header lines are skipped
                            // below.
                            var version = Convert.ToInt32(lineString);
                            lineString = sr.ReadLine();
                            // The second line has to read exactly CurrentLoop; anything else stops
                            // the import with only a developer message, leaving Result as it was.
                            if (lineString != "CurrentLoop")
                            {
                                sr.Close();
                                announceImportDeveloperMessage?.Invoke("Invalid file!");
                                return;
                            }

                            // Drive model id
                            sr.ReadLine();
                            // N_rated
                            sr.ReadLine();
                            // M_rated
                            sr.ReadLine();
                            // M_excitation
                            sr.ReadLine();
                            // M_Offset
                            sr.ReadLine();
                            // SampleTime
                            sr.ReadLine();
                            // Vp_Drz
                            sr.ReadLine();
                            // Tn_Drz
                            sr.ReadLine();
                            // Tv_Drz
                            sr.ReadLine();
                            // Tfilt_Drz
                            sr.ReadLine();
                            // Header values are taken by position; this line and the next give the
                            // gain and time passed to CalcOptGain after the fit.
                            lineString = sr.ReadLine();
                            freqRespGain = this.ExtractDoubleValue(lineString); // Vp_I
                            lineString = sr.ReadLine();
                            // Scaled by 1e-3, the same factor OptimizeCurrentControl applies to
                            // 2942.2 before calling CalcOptGain.
                            freqRespSampleTime = this.ExtractDoubleValue(lineString) * 1e-3; // Tn_I

                            // Tt_I
                            sr.ReadLine();
                            lineString = sr.ReadLine();
                            // Derived from the chop frequency text first; a version 7 file
                            // overrides it with the stored factor further down.
                            this.Sequence.VpAdaptFchop = VpAdaptFromFchop(lineString); // Hz

                            // File Version 2 care
                            if (version >= 2)
                            {
                                // Vp_Pos
                                sr.ReadLine();
                            }

                            // File Version 3 care
                            if (version >= 3)
                            {
                                // Software-Version
                                sr.ReadLine();
                            }

                            // File Version 4 care
                            if (version >= 4)
                            {
                                // Sampletime2
                                sr.ReadLine();
                                // Ttot_I
                                sr.ReadLine();
                                // T1_I
                                sr.ReadLine();
                                // T2_I
                                sr.ReadLine();
                                // J_Motor
                                sr.ReadLine();
                                // I_rated
                                sr.ReadLine();
                            }

                            // File Version 5 care
                            if (version >= 5)
                            {
                                // Iq_rated
                                sr.ReadLine();
                                // Th
                                sr.ReadLine();
                                // Streckentyp
                                sr.ReadLine();
                            }

                            // File Version 6 care
                            if (version >= 6)
                            {
                                // Erste Resonanzfrequenz
                                sr.ReadLine();
                                // Zweite Resonanzfrequenz
                                sr.ReadLine();
                                // Erste anti-Res
                                sr.ReadLine();
                                // Zweite anti-Res
                                sr.ReadLine();
                                // Ttot_Drehzahlregler
                                sr.ReadLine();
                                // T1_Drehzahlregler
                                sr.ReadLine();
                            }

                            // File Version 7 care
                            if (version >= 7)
                            {
                                // VpAdapt
                                lineString = sr.ReadLine();
                                // Version 7 stores the adaptation factor directly, replacing the
                                // value derived from the chop frequency.
                                this.Sequence.VpAdaptFchop = this.ExtractDoubleValue(lineString);
                                // Ende Kopfzeile
                            }

                            // longDashLine
                            sr.ReadLine();
                            // This line holds the frequency point count; if the file ends here,
                            // continue reaches the end-of-stream check and the loop stops without
                            // new curve arrays.
                            lineString = sr.ReadLine();
                            if (lineString == null)
                            {
                                continue;
                            }

                            lineData = lineString.Split(separator, 1);
                            curveLength = Convert.ToInt32(lineData[0]);
                        }
                        else
                        {
                            // Headerless file: the first line is the count itself, e.g. a first
                            // line of 256 creates three arrays of 256 entries.
                            curveLength = Convert.ToInt32(lineData[0]);
                        }

                        // New arrays replace the rows, so the curve takes the file's length, and
                        // entries for rows missing from the file stay zero.
                        bodeFrequency = new double[curveLength];
                        bodeGain = new double[curveLength];
                        bodePhase = new double[curveLength];

                        this.FrequencyCurveMeasured[0] = bodeFrequency;
                        this.FrequencyCurveMeasured[1] = bodePhase;
                        this.FrequencyCurveMeasured[2] = bodeGain;
                    }
                    else if (lineCounter < curveLength)
                    {
                        // A row with fewer than three tab-separated fields throws
                        // IndexOutOfRangeException. The catch below then ends the import with a
                        // failed result, keeping whatever was read so far.
                        this.FrequencyCurveMeasured[0][lineCounter] = this.ExtractDoubleValue(stringData[0]);
                        this.FrequencyCurveMeasured[1][lineCounter] = this.ExtractDoubleValue(stringData[1]);
                        this.FrequencyCurveMeasured[2][lineCounter] = this.ExtractDoubleValue(stringData[2]);
                    }
                    else if (lineCounter != this.FrequencyCurveMeasured[0].Length)
                    {
                        // lineCounter equal to the point count is the dash line, which the
                        // condition above skips; one past it is the time-course size line.
                        if (lineCounter == this.FrequencyCurveMeasured[0].Length + 1)
                        {
                            //B.p. t_ist  [s] length
                            var timeCourseSize = Convert.ToInt32(lineData[0]);
                            // Sized from the count line; more sample rows than this count throw
                            // and end the import as a failure.
                            double[] importTime = new double[timeCourseSize];
                            double[] importGain = new double[timeCourseSize];
                            double[] importTimeSoll = new double[timeCourseSize];

                            this.timeCourse[0] = importTime;
                            this.timeCourse[1] = importGain;
                            this.timeCourse[2] = importTimeSoll;
                        }
                        else
                        {
                            // Column 1 goes to index 1 and column 3 to index 0, matching how
                            // Export wrote them, so an exported file comes back unchanged; index 2
                            // is filled with 1.0.
                            this.timeCourse[1][timeCourseLength] = this.ExtractDoubleValue(importData[1]);
                            this.timeCourse[0][timeCourseLength] = this.ExtractDoubleValue(importData[3]);
                            this.timeCourse[2][timeCourseLength] = 1.0;
                            timeCourseLength++;
                        }
                    }

                    // Incremented after every processed line, including the header block, the dash
                    // line and the count line.
                    lineCounter++;
                }

                // Set after reading even when the file held no time course.
                this.BodeDataAvailable = true;

                // Fitting
                var fittingResult = this.FitBodeCurrentControlLoop();
                this.FittingSuccessful = fittingResult.Converged;
                if (this.FittingSuccessful)
                {
                    // Optimierung
                    this.VpOptRes = this.CalcOptGain(freqRespGain, this.Sequence.VpAdaptFchop, freqRespSampleTime, true);
                    // Negative means CalcOptGain could not derive positive model terms; the step
                    // still counts as successful but is flagged as not verifiable and nothing is
                    // written.
                    if (this.VpOptRes < 0.0)
                    {
                        this.vpShouldChanged = false;
                        this.Result = new StepResult(ResultValue.Successful, PredefinedError.ParameterNotVerifiable);
                    }
                    else if (Math.Abs(this.VpOptRes / freqRespGain - 1.0) > 0.01)
                    {
                        // bereits hier muss 2941.1 auf diesen Wert gesetzt werden, sonst kann kein sinnvolles SimModell erstellt werden
                        this.VvpOptOrg = freqRespGain;
                        // Reached when the ratio leaves the ±1 % band, e.g. file gain 10 against
                        // proposal 10.5 gives |1.05 − 1| = 0.05.
                        this.vpShouldChanged = true;
                        // Only options that permit optimizing write the proposal to 2942.1;
                        // otherwise it stays in VpOptRes and the result marks the change as not
                        // allowed.
                        if ((this.Option != CurrentCtrlOption.NoOptimizing) && (this.Option != CurrentCtrlOption.NotInitialized))
                        {
                            this.Write(IndexId2942Sub1, this.VpOptRes); // Vp_I.
                            this.Result = new StepResult(ResultValue.Successful, PredefinedError.InitialGainToLow);
                        }
                        else
                        {
                            // The device keeps its gain; the proposal and the old value remain
                            // visible through VpOptRes and VvpOptOrg.
                            this.Result = new StepResult(ResultValue.Successful, PredefinedError.ParameterChangeNotAllowed);
                        }
                    }
                    else
                    {
                        this.vpShouldChanged = false;
                        this.Result = new StepResult(ResultValue.Successful);
                    }

                    // Sim parameters receive the fitted times only after a converged fit.
                    if (this.Sequence.SimParameterExists)
                    {
                        this.WriteSimParameterValues();
                    }
                }
                else
                {
                    this.Result = new StepResult(ResultValue.Failed, PredefinedError.ParameterFittingNotSuccessful);
                }

                // Marks the data as imported, which hides Export. Any exception skips this, and
                // the catch marks the Result as failed.
                this.imported = true;
            }
            catch (Exception e)
            {
                // Any parse, read or write exception ends here; the arrays keep whatever was read
                // before it.
                this.Result = new StepResult(ResultValue.Failed, PredefinedError.InternalFault);
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text(e.Message ?? "")
                    .Write();
            }
            finally
            {
                // Status returns to NotRunning on every exit, including the early return for an
                // invalid file.
                sr?.Close();
                this.StatusAndProgress = new StateAndProgress(Status.NotRunning);
            }
        }

        /// <summary>
        /// Creates the Progress object on the calling thread, so reports are posted through the
        /// synchronization context current at that point, if any, then runs the optimization on the
        /// thread pool without awaiting it. OptimizeCurrentControl catches its own exceptions, so
        /// the unobserved task does not carry them.
        /// </summary>
        public void StartOptimization()
        {
            var progress = new Progress<StateAndProgress>(reportedStatus => this.StatusAndProgress = reportedStatus);
            Task.Run(() => this.OptimizeCurrentControl(progress));
        }

        /// <summary>
        /// Runs one complete optimization on the worker thread. Each failing stage logs, sets
        /// Result to Failed with that stage's error and returns; the finally block reports
        /// NotRunning on every exit, which unlocks the UI. Result, the option and the shared arrays
        /// are written from this thread.
        /// </summary>
        private void OptimizeCurrentControl(IProgress<StateAndProgress> progress)
        {
            try
            {
                // Clearing Result first keeps forward navigation disabled until this run ends
                // successfully.
                this.Result = new StepResult(ResultValue.NotInitialized);
                progress?.Report(new StateAndProgress(Status.Running));

                bool minimalDyn = false;
                bool simulation = false;

                // When sim parameters exist, a positive 2923.1 switches the option to Simulation,
                // which skips the parameter writes below, keeps the measured gain and suppresses
                // writing the sim times; the option stays Simulation after the run.
                if (this.Sequence.SimParameterExists)
                {
                    //bei Simulation darf nie in 0x2941.0 optimiert werden und keine Parameterrietaoptimierung vorgenommen werden
                    simulation = Convert.ToInt32(this.Read(IndexId2923Sub1).ResultObject.ParameterValue.Value) > 0;
                    if (simulation)
                    {
                        // The option setter runs on this worker thread, so its PropertyChanged
                        // event is raised here as well.
                        this.Option = CurrentCtrlOption.Simulation;
                    }
                }

                // Each optimizing option writes its own pair to 2C04.18 and 2941.0: 0 and 0, 1 and
                // 1, or 1 and 2. The two faster options also request the saturation identification
                // below.
                switch (this.Option)
                {
                    case CurrentCtrlOption.RobustAndSilent:

                        this.Write(IndexId2C04Sub18, 0); //Q-part limit factor
                        this.Write(IndexId2941Sub0, 0); //Oscillation reduction
                        // Lss restore
                        if (this.Sequence.ParameterValuesRestoreList.ContainsKey(IndexId2C04Sub1))
                        {
                            // The backed-up saturation table is restored only when its first entry
                            // is in the restore list.
                            this.RestoreLssTab();
                        }

                        break;
                    case CurrentCtrlOption.FasterAndNoisier:
                        this.Write(IndexId2C04Sub18, 1); //Q-part limit factor
                        this.Write(IndexId2941Sub0, 1); //Oscillation reduction
                        minimalDyn = true;
                        break;
                    case CurrentCtrlOption.VeryFastAndLittleLouder:
                        this.Write(IndexId2C04Sub18, 1); //Q-part limit factor
                        this.Write(IndexId2941Sub0, 2); //Oscillation reduction
                        minimalDyn = true;
                        break;
                    case CurrentCtrlOption.NoOptimizing:
                    case CurrentCtrlOption.NotInitialized:
                        //restore 2942.1
                        if (this.Sequence.ParameterValuesRestoreList.TryGetValue(IndexId2942Sub1, out var importValue))
                        {
                            // Only values found in the restore list are written back; absent ones
                            // keep their current device value.
                            this.Write(importValue);
                        }

                        //restore 2C04.18
                        if (this.Sequence.ParameterValuesRestoreList.TryGetValue(IndexId2C04Sub18, out importValue))
                        {
                            this.Write(importValue);
                        }

                        //restore 2941.0
                        if (this.Sequence.ParameterValuesRestoreList.TryGetValue(IndexId2941Sub0, out importValue))
                        {
                            this.Write(importValue);
                        }

                        // Lss restore
                        if (this.Sequence.ParameterValuesRestoreList.ContainsKey(IndexId2C04Sub1))
                        {
                            this.RestoreLssTab();
                        }

                        break;
                    case CurrentCtrlOption.Simulation:
                        break;
                }

                // Only the two faster options identify the saturation characteristic before
                // measuring, and a failed identification stops the run.
                if (minimalDyn)
                {
                    var lssIdentResult = this.IdentifyLssSaturationCharacteristic(progress);
                    if (lssIdentResult.HasError)
                    {
                        this.Log?.Create()
                            .Level(LogLevel.Warning)
                            .Text("Lss identification not successful.")
                            .Write();
                        this.Result = new StepResult(ResultValue.Failed, lssIdentResult.ErrorObject);
                        return;
                    }
                }

                // Forces fresh device reads after a possible identification, so the displayed
                // characteristics reflect the device and not the restore list.
                var lsdReadResult = this.GetLsdSaturationCharacteristic(true);
                if (lsdReadResult.HasError)
                {
                    this.Log?.Create()
                        .Level(LogLevel.Warning)
                        .Text("Getting Lss characteristic (d-part) not successful.")
                        .Write();
                    this.Result = new StepResult(ResultValue.Failed, lsdReadResult.ErrorObject);
                    return;
                }

                if (this.Sequence.LsqExists)
                {
                    lsdReadResult = this.GetLsqSaturationCharacteristic(true);
                    if (lsdReadResult.HasError)
                    {
                        this.Log?.Create()
                            .Level(LogLevel.Warning)
                            .Text("Getting Lss characteristic (q-part) not successful.")
                            .Write();
                        this.Result = new StepResult(ResultValue.Failed, lsdReadResult.ErrorObject);
                        return;
                    }
                }

                // Reports the upload detail before the scope measurement, which polls for up to 10
                // or 20 seconds.
                progress?.Report(new StateAndProgress(Status.Running, RunningStateDetail.UploadingFile));
                this.measureBodeDataResult = this.MeasureBodeData();

                if (this.measureBodeDataResult.HasError)
                {
                    this.Log?.Create()
                        .Level(LogLevel.Warning)
                        .Text("Bode measurement failed.")
                        .Write();
                    this.Result = new StepResult(ResultValue.Failed, this.measureBodeDataResult.ErrorObject);
                    return;
                }

                // Regelergebnisse speichern
                var readP2942Sub1 = this.Read(IndexId2942Sub1);
                var readP2942Sub2 = this.Read(IndexId2942Sub2);
                // Both controller values are needed for CalcOptGain, so either read failing aborts
                // before the fit.
                if (readP2942Sub1.HasError || readP2942Sub2.HasError)
                {
                    this.Log?.Create()
                        .Level(LogLevel.Warning)
                        .Text("Reading of current controller values failed.")
                        .Write();
                    this.Result = new StepResult(ResultValue.Failed, PredefinedError.CommunicationFault);
                    return;
                }

                progress?.Report(new StateAndProgress(Status.Running));
                // Used only for the log entry below; -1 when the gain never crosses -3 dB.
                var fg3dB = this.Search3dBFrequency();

                // Fitting
                var fittingResult = this.FitBodeCurrentControlLoop();
                this.FittingSuccessful = fittingResult.Converged;
                // The curves now come from the device, which makes Export available again.
                this.imported = false;

                if (this.FittingSuccessful)
                {
                    this.Log?.Create()
                        .Level(LogLevel.Info)
                        .Text("-----------------------------------------------")
                        .Write();
                    this.Log?.Create()
                        .Level(LogLevel.Info)
                        .Text("fg (-3dB): " + fg3dB.ToString("E2"))
                        .Write();
                    this.Log?.Create()
                        .Level(LogLevel.Info)
                        .Text("Ttot: " + this.Sequence.FittingResult.Tsi.ToString("E2"))
                        .Write();
                    this.Log?.Create()
                        .Level(LogLevel.Info)
                        .Text("T1: " + this.Sequence.FittingResult.T1.ToString("E2"))
                        .Write();
                    this.Log?.Create()
                        .Level(LogLevel.Info)
                        .Text("T2: " + this.Sequence.FittingResult.T2.ToString("E2"))
                        .Write();
                    this.Log?.Create()
                        .Level(LogLevel.Info)
                        .Text("-----------------------------------------------")
                        .Write();
                    // Gain and time of the current controller as read before fitting become
                    // CalcOptGain's base values.
                    var freqRespGain = Convert.ToDouble(readP2942Sub1.ResultObject.ParameterValue.Value);
                    var freqRespSampleTime = Convert.ToDouble(readP2942Sub2.ResultObject.ParameterValue.Value) * 1e-3; // us -> ms

                    // VpAdaptFchop comes from 2DE0.30 when the device provides it, otherwise from
                    // the chop frequency text via VpAdaptFromFchop.
                    if (this.Sequence.VpCurrentInfoExist)
                    {
                        var readP2DE0Sub30 = this.Read(IndexId2DE0Sub30);
                        this.Sequence.VpAdaptFchop = Convert.ToDouble(readP2DE0Sub30.ResultObject.ParameterValue.Value); // Zusatzinfo
                    }
                    else
                    {
                        this.Sequence.VpAdaptFchop = VpAdaptFromFchop(this.Sequence.FChop);
                    }

                    // Optimierung
                    if (this.Option == CurrentCtrlOption.VeryFastAndLittleLouder || this.Option == CurrentCtrlOption.Simulation)
                    {
                        // erst die eingemessene Verstärkung in 0x2941 schreiben
                        this.VpOptRes = freqRespGain; // Restore nicht notwendig; Parameter werden neu eingemessen
                    }
                    else
                    {
                        // Other options compute a scaled gain; VeryFastAndLittleLouder and
                        // Simulation keep the measured gain, whose ratio is exactly 1 and
                        // therefore lands in the unchanged branch below.
                        this.VpOptRes = this.CalcOptGain(freqRespGain, this.Sequence.VpAdaptFchop, freqRespSampleTime, true);
                    }

                    // Negative means CalcOptGain rejected the model terms; Result stays Successful
                    // with a not-verifiable flag and no gain is written.
                    if (this.VpOptRes < 0.0)
                    {
                        // Optimierung geht schief
                        this.vpShouldChanged = false;
                        this.Result = new StepResult(ResultValue.Successful, PredefinedError.ParameterNotVerifiable);
                    }
                    else if (Math.Abs(this.VpOptRes / freqRespGain - 1.0) > 0.01)
                    {
                        // bereits hier muss 2941.1 auf diesen Wert gesetzt werden, sonst kann das Simulationsmodel nicht kurzgeschlossen werden
                        this.VvpOptOrg = freqRespGain;
                        this.vpShouldChanged = true;
                        // For optimizing options the proposal is clamped to the high limit of
                        // 2942.1's linear range when that range is known, written, and then
                        // checked by a second measurement and fit.
                        if (this.Option != CurrentCtrlOption.NoOptimizing && this.Option != CurrentCtrlOption.NotInitialized)
                        {
                            // entspricht DIG_IO-Problematik
                            if (this.GetParameter(IndexId2942Sub1).Option is ILinearValue minMastrix)
                            {
                                // Example: proposal 12.0 with a high limit of 10.0 writes 10.0,
                                // and VpOptRes then shows the clamped value.
                                var limitVpOpt = Convert.ToDouble(minMastrix.HighLimit.Value);
                                if (this.VpOptRes > limitVpOpt)
                                {
                                    this.VpOptRes = limitVpOpt;
                                }
                            }

                            // 2942.1 holds the gain written here and is read again at the start of
                            // the next run.
                            this.Write(IndexId2942Sub1, this.VpOptRes); // Vp_I
                            this.Result = new StepResult(ResultValue.Successful, PredefinedError.InitialGainToLow);

                            // A second measurement with the written gain refreshes the curves; if
                            // it fails, Result becomes Failed, but the refit and its log entries
                            // below still run on the curve arrays as they are.
                            this.measureBodeDataResult = this.MeasureBodeData();
                            if (this.measureBodeDataResult.HasError)
                            {
                                this.Log?.Create()
                                    .Level(LogLevel.Warning)
                                    .Text("Second Bode measurement failed.")
                                    .Write();
                                this.Result = new StepResult(ResultValue.Failed, this.measureBodeDataResult.ErrorObject);
                            }

                            // FittingSuccessful follows this refit, while Result keeps the
                            // InitialGainToLow or Failed value set above.
                            fittingResult = this.FitBodeCurrentControlLoop();
                            this.FittingSuccessful = fittingResult.Converged;
                            this.Log?.Create()
                                .Level(LogLevel.Info)
                                .Text("--------------------------------------------------------")
                                .Write();
                            this.Log?.Create()
                                .Level(LogLevel.Info)
                                .Text("Measurement after optimizing the current controller gain")
                                .Write();
                            this.Log?.Create()
                                .Level(LogLevel.Info)
                                .Text("Ttot: " + this.Sequence.FittingResult.Tsi.ToString("E2"))
                                .Write();
                            this.Log?.Create()
                                .Level(LogLevel.Info)
                                .Text("T1: " + this.Sequence.FittingResult.T1.ToString("E2"))
                                .Write();
                            this.Log?.Create()
                                .Level(LogLevel.Info)
                                .Text("T2: " + this.Sequence.FittingResult.T2.ToString("E2"))
                                .Write();
                            this.Log?.Create()
                                .Level(LogLevel.Info)
                                .Text("--------------------------------------------------------")
                                .Write();
                        }
                        else
                        {
                            this.Result = new StepResult(ResultValue.Successful, PredefinedError.ParameterChangeNotAllowed);
                        }
                    }
                    else
                    {
                        this.vpShouldChanged = false;
                        // Within ±1 % nothing is written and Result is plain Successful.
                        this.Result = new StepResult(ResultValue.Successful);
                    }

                    // Sim times are written after every converged fit except in simulation mode.
                    if (this.Sequence.SimParameterExists && !simulation)
                    {
                        this.WriteSimParameterValues();
                    }
                }
                else
                {
                    this.Log?.Create()
                        .Level(LogLevel.Info)
                        .Text("-----------------------------------------------")
                        .Write();
                    this.Log?.Create()
                        .Level(LogLevel.Info)
                        .Text("Parameter fitting was not successful!!")
                        .Write();
                    this.Log?.Create()
                        .Level(LogLevel.Info)
                        .Text("-----------------------------------------------")
                        .Write();
                    this.Result = new StepResult(ResultValue.Failed, PredefinedError.ParameterFittingNotSuccessful);
                }
            }
            catch (Exception eGen)
            {
                // Also reached when MeasureBodeData rethrows or when converting a read value
                // fails.
                this.Result = new StepResult(ResultValue.Failed, PredefinedError.InternalFault);
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text(eGen.Message)
                    .Write();
            }
            finally
            {
                // Reported on every exit path, including the early returns, so the UI never stays
                // locked.
                progress?.Report(new StateAndProgress(Status.NotRunning));
            }
        }

        /// <summary>
        /// Reads status 2832.0 and returns true while its low four bits are below 4; e.g. 0x13
        /// masks to 3 and gives true, 0x14 masks to 4 and gives false. The identification loops
        /// keep polling while it returns true. A failed read or a value that cannot be converted
        /// returns false with an error, which the loops treat as a device fault.
        /// </summary>
        private IResult<bool> CheckLssIdentRunning()
        {
            var readP2832 = this.Read(IndexId2832Sub0);
            if (readP2832.HasError)
            {
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text("Reading of 0x2832 was not successful.")
                    .Write();
                return new Result<bool>(false, PredefinedError.CommunicationFault);
            }

            try
            {
                if ((Convert.ToUInt32(readP2832.ResultObject.ParameterValue.DeviceValue) & 0xF) < 4U)
                {
                    return new Result<bool>(true, null);
                }
 
                return new Result<bool>(false, null);
            }
            catch
            {
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text("Convert to U32 in CheckLssIdentRunning() was not sucessfull.")
                    .Write();
                return new Result<bool>(false, PredefinedError.InternalFault);
            }
        }

        /// <summary>
        /// Returns true when bit 3 of 2832.0 is clear: 0x04 passes, 0x0C fails. A read or
        /// conversion failure returns false with an error, which callers treat like a failed
        /// identification.
        /// </summary>
        private IResult<bool> LssIdentSuccessful()
        {
            var readP2832 = this.Read(IndexId2832Sub0);
            if (readP2832.HasError)
            {
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text("Reading of 0x2832 was not successful.")
                    .Write();
                return new Result<bool>(false, PredefinedError.CommunicationFault);
            }

            try
            {
                if ((Convert.ToUInt32(readP2832.ResultObject.ParameterValue.DeviceValue) & 0x8) == 0x0)
                {
                    return new Result<bool>(true, null);
                }
 
                return new Result<bool>(false, null);
            }
            catch (Exception e)
            {
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text(e.Message ?? "")
                    .Write();
                return new Result<bool>(false, PredefinedError.InternalFault);
            }
        }

        /// <summary>
        /// Builds the d-part characteristic from cached or fresh values. Without enforceRefresh,
        /// entries in the restore list are used and only missing ones are read; with it, every
        /// entry is read. The grid uses 2C05.0 as maximum current, read on every call. Read errors
        /// return CommunicationFault before the arrays are touched, while a conversion error can
        /// leave them partly updated.
        /// </summary>
        private IResult GetLsdSaturationCharacteristic(bool enforceRefresh)
        {
            var readResults = new Dictionary<IndexId, IParameterValue>();
            var lsdIndices = new List<IndexId>();
            foreach (var indexId in LsdSaturationCharacteristic)
            {
                if (enforceRefresh || !this.Sequence.ParameterValuesRestoreList.TryGetValue(indexId, out var parameterValue))
                {
                    lsdIndices.Add(indexId);
                    continue;
                }

                readResults.Add(indexId, parameterValue);
            }

            // An empty list skips the device read, e.g. on activation when the whole
            // characteristic is already in the restore list.
            if (lsdIndices.Count > 0)
            {
                var parameterReadResults = this.Read(lsdIndices);
                if (parameterReadResults.HasError)
                {
                    this.Log?.Create()
                        .Level(LogLevel.Warning)
                        .Text("Reading of LsdSaturationCharacteristic was not successful (1).")
                        .Write();
                    return new Result(PredefinedError.CommunicationFault);
                }

                foreach (var parameterReadResult in parameterReadResults.ResultObject)
                {
                    // Each returned value has to be free of errors and carry an IndexId, because
                    // values are looked up by id further down.
                    if (parameterReadResult.HasError || !(parameterReadResult.Parameter?.Id is IndexId indexId))
                    {
                        this.Log?.Create()
                            .Level(LogLevel.Warning)
                            .Text("Reading of LsdSaturationCharacteristic was not successful (2).")
                            .Write();
                        return new Result(PredefinedError.CommunicationFault);
                    }

                    readResults.Add(indexId, parameterReadResult.ParameterValue);
                }
            }

            // Read on every call, unlike the characteristic values, which may come from the
            // restore list.
            var ixtThreshold = this.Read(IndexId2C05Sub0);
            if (ixtThreshold.HasError)
            {
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text("Reading of 0x2C05 was not successful.")
                    .Write();
                return new Result(PredefinedError.CommunicationFault);
            }

            try
            {
                var maxCurrent = Convert.ToDouble(ixtThreshold.ResultObject.ParameterValue.Value);
                var i = 0;
                foreach (var indexId in LsdSaturationCharacteristic)
                {
                    // Every listed index is converted, even past the seventeenth, but only the
                    // first 17 fill the arrays; a missing key throws and ends as InternalFault.
                    var gainValue = Convert.ToDouble(readResults[indexId].Value);
                    if (i >= 17)
                    {
                        continue;
                    }

                    // Example: maxCurrent 2.0 gives X = 0, 0.125 … 2.0 at i = 16.
                    this.LsdCharacteristicX[i] = i * 0.0625 * maxCurrent; //SAT 500% for G700
                    this.LsdCharacteristicY[i++] = gainValue;
                }
            }
            catch (Exception e)
            {
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text(e.Message ?? "")
                    .Write();
                return new Result(PredefinedError.InternalFault);
            }

            return new Result(null);
        }

        /// <summary>
        /// Same procedure as GetLsdSaturationCharacteristic, for the q-part index list, filling
        /// LsqCharacteristicX and LsqCharacteristicY.
        /// </summary>
        private IResult GetLsqSaturationCharacteristic(bool enforceRefresh)
        {
            var readResults = new Dictionary<IndexId, IParameterValue>();
            var lsqIndices = new List<IndexId>();

            foreach (var indexId in LsqSaturationCharacteristic)
            {
                if (enforceRefresh || !this.Sequence.ParameterValuesRestoreList.TryGetValue(indexId, out var parameterValue))
                {
                    lsqIndices.Add(indexId);
                    continue;
                }

                readResults.Add(indexId, parameterValue);
            }

            if (lsqIndices.Count > 0)
            {
                var parameterReadResults = this.Read(lsqIndices);
                if (parameterReadResults.HasError)
                {
                    this.Log?.Create()
                        .Level(LogLevel.Warning)
                        .Text("Reading of LsqSaturationCharacteristic was not successful (1).")
                        .Write();
                    return new Result(PredefinedError.CommunicationFault);
                }

                foreach (var parameterReadResult in parameterReadResults.ResultObject)
                {
                    if (parameterReadResult.HasError || !(parameterReadResult.Parameter?.Id is IndexId indexId))
                    {
                        this.Log?.Create()
                            .Level(LogLevel.Warning)
                            .Text("Reading of LsqSaturationCharacteristic was not successful (2).")
                            .Write();
                        return new Result(PredefinedError.CommunicationFault);
                    }

                    readResults.Add(indexId, parameterReadResult.ParameterValue);
                }
            }

            var ixtThreshold = this.Read(IndexId2C05Sub0);
            if (ixtThreshold.HasError)
            {
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text("Reading of 0x2C05 was not successful.")
                    .Write();
                return new Result(PredefinedError.CommunicationFault);
            }

            try
            {
                var maxCurrent = Convert.ToDouble(ixtThreshold.ResultObject.ParameterValue.Value);
                var i = 0;
                foreach (var indexId in LsqSaturationCharacteristic)
                {
                    var gainValue = Convert.ToDouble(readResults[indexId].Value);
                    if (i >= 17)
                    {
                        continue;
                    }

                    this.LsqCharacteristicX[i] = i * 0.0625 * maxCurrent; // SAT 500% for G750
                    this.LsqCharacteristicY[i++] = gainValue;
                }
            }
            catch (Exception e)
            {
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text(e.Message ?? "")
                    .Write();
                return new Result(PredefinedError.InternalFault);
            }

            return new Result(null);
        }

        /// <summary>
        /// Runs the device's saturation identification with the inverter enabled and polls its
        /// status. With q-part it runs up to three passes: the d-part pass, a q-part pass with
        /// 2DE0.15, 2DE0.16 and 2DE0.18 set to 1, 1 and 2, and a pass with 2DE0.16 back at 0. Each
        /// pass starts only if the previous one passed, and WaitForIxt runs before each q pass.
        /// 2824.0 and 2825.0 are written back at the end on every path after they were read.
        /// </summary>
        private IResult IdentifyLssSaturationCharacteristic(IProgress<StateAndProgress> progress)
        {
            // The controller has to be inhibited before anything is written; otherwise the method
            // returns without changes.
            if (!this.ControllerIsInhibited())
            {
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text("Device seems to be in use. Processing will not continue.")
                    .Write();
                return new Result(PredefinedError.DeviceNotInRightState);
            }

            var readP2824 = this.Read(IndexId2824Sub0);
            var readP2825 = this.Read(IndexId2825Sub0);
            if (readP2824.HasError || readP2825.HasError)
            {
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text("Reading of 0x2824 or 0x2825 was not successful.")
                    .Write();
                return new Result(PredefinedError.CommunicationFault);
            }

            this.Write(IndexId2824Sub0, 0); // input = 0
            this.Write(IndexId2825Sub0, 16); // ids = 10% IrN

            // With q-part the three 2DE0 settings are zeroed for the first pass and set per pass
            // further down.
            if (this.Sequence.LsqExists)
            {
                this.Write(IndexId2DE0Sub15, 0); // lost load absolut
                this.Write(IndexId2DE0Sub16, 0); // lost Load relativ
                this.Write(IndexId2DE0Sub18, 0);
            }

            // Result starts without error; each later check can replace it, and the last
            // assignment wins.
            var result = new Result(null);
            var deviceFault = false;
            var isFinished = false;
            var notTriggered = false;
            if (this.EnableInverter(false).HasError)
            {
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text("Unable to release inverter.")
                    .Write();
                result = new Result(PredefinedError.CommunicationFault);
            }
            else
            {
                // Ten-second window measured from here; the one-second sleep comes first, so the
                // first status read happens after one second.
                DateTime finishedWithoutTriggerTime = DateTime.Now.AddSeconds(10.0);
                do
                {
                    Thread.Sleep(1000);
                    // Once past the window the loop ends after this pass, and the outcome is
                    // reported as a missed trigger.
                    if (DateTime.Now > finishedWithoutTriggerTime)
                    {
                        notTriggered = true;
                    }

                    var checkTrigger = this.CheckLssIdentRunning();
                    // A failed status read counts as a device fault; continue in a do-while jumps
                    // to the loop condition, which then ends the loop.
                    if (checkTrigger == null || checkTrigger.HasError)
                    {
                        this.Log?.Create()
                            .Level(LogLevel.Warning)
                            .Text("CheckLssIdentRunning was not successful (1).")
                            .Write();
                        deviceFault = true;
                        continue;
                    }

                    // Holds CheckLssIdentRunning's result; the loop repeats while it is true, that
                    // is while the low status bits stay below 4.
                    isFinished = checkTrigger.ResultObject;
                    // Warn state 2 counts as a device fault and stops polling.
                    deviceFault = this.GetWarnState() == 2;
                } while (isFinished && !notTriggered && !deviceFault);
            }

            // The inverter is disabled after the first pass on every outcome, including a failed
            // enable.
            this.DisableInverter();

            if (deviceFault)
            {
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text("Test was interupted by drive error (1).")
                    .Write();
                result = new Result(PredefinedError.DeviceFault);
            }

            // Checked after the fault check, so a timeout overrides a device fault in the returned
            // result.
            if (notTriggered)
            {
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text("Lss measurement missed (1).")
                    .Write();
                result = new Result(PredefinedError.OscilloscopeStartTriggerMissed);
            }

            // Success is judged by LssIdentSuccessful only when polling ended without fault or
            // timeout.
            if (!deviceFault && !notTriggered)
            {
                var checkLssIdentRun = this.LssIdentSuccessful();
                if (checkLssIdentRun == null || !checkLssIdentRun.ResultObject || checkLssIdentRun.HasError)
                {
                    this.Log?.Create()
                        .Level(LogLevel.Warning)
                        .Text("Lss ident. not successful (1).")
                        .Write();
                    result = new Result(PredefinedError.MeasurementFailed);
                }
                else if (this.Sequence.LsqExists)
                {
                    // permit I_xt and wait to Cool Down
                    this.WaitForIxt(10, 60, progress);

                    // The preceding WaitForIxt returns after Ixt drops below 10, after a read
                    // error or after 60 seconds, and its outcome does not stop this pass.
                    this.Write(IndexId2DE0Sub15, 1); // lost Load absolut for Q-part
                    this.Write(IndexId2DE0Sub16, 1); // lost Load relativ for Q-part
                    this.Write(IndexId2DE0Sub18, 2); // Q-part (all limits)

                    // The q-part pass uses the same ten-second polling as the first pass.
                    if (this.EnableInverter(false).HasError)
                    {
                        this.Log?.Create()
                            .Level(LogLevel.Warning)
                            .Text("Unable to release inverter.")
                            .Write();
                        result = new Result(PredefinedError.CommunicationFault);
                    }
                    else
                    {
                        DateTime finishedWithoutTriggerTime = DateTime.Now.AddSeconds(10.0);
                        do
                        {
                            Thread.Sleep(1000);
                            if (DateTime.Now > finishedWithoutTriggerTime)
                            {
                                notTriggered = true;
                            }

                            var checkTrigger = this.CheckLssIdentRunning();
                            if (checkTrigger == null || checkTrigger.HasError)
                            {
                                this.Log?.Create()
                                    .Level(LogLevel.Warning)
                                    .Text("CheckLssIdentRunning was not successful (2).")
                                    .Write();
                                deviceFault = true;
                                continue;
                            }

                            isFinished = checkTrigger.ResultObject;
                            deviceFault = this.GetWarnState() == 2;
                        } while (isFinished && !notTriggered && !deviceFault);
                    }

                    this.DisableInverter();
                    if (deviceFault)
                    {
                        this.Log?.Create()
                            .Level(LogLevel.Warning)
                            .Text("Test was interupted by drive error (2).")
                            .Write();
                        result = new Result(PredefinedError.DeviceFault);
                    }

                    //Timeout
                    if (notTriggered)
                    {
                        this.Log?.Create()
                            .Level(LogLevel.Warning)
                            .Text("Lss measurement missed (2).")
                            .Write();
                        result = new Result(PredefinedError.OscilloscopeStartTriggerMissed);
                    }

                    // The third pass runs only after the q-part pass succeeded.
                    if (!deviceFault && !notTriggered)
                    {
                        checkLssIdentRun = this.LssIdentSuccessful();
                        if (checkLssIdentRun == null || !checkLssIdentRun.ResultObject || checkLssIdentRun.HasError)
                        {
                            this.Log?.Create()
                                .Level(LogLevel.Warning)
                                .Text("Lss ident. not successful (2).")
                                .Write();
                            result = new Result(PredefinedError.MeasurementFailed);
                        }
                        else
                        {
                            // permit I_xt and wait to Cool Down
                            this.WaitForIxt(10, 60, progress);
                            // Only the relative setting changes for the third pass; 2DE0.15 and
                            // 2DE0.18 keep 1 and 2 until the writes after this pass.
                            this.Write(IndexId2DE0Sub16, 0); // LostLoad_relativ
                            if (this.EnableInverter(false).HasError)
                            {
                                this.Log?.Create()
                                    .Level(LogLevel.Warning)
                                    .Text("Unable to release inverter.")
                                    .Write();
                                result = new Result(PredefinedError.CommunicationFault);
                            }
                            else
                            {
                                DateTime finishedWithoutTriggerTime = DateTime.Now.AddSeconds(10.0);
                                do
                                {
                                    Thread.Sleep(1000);
                                    if (DateTime.Now > finishedWithoutTriggerTime)
                                    {
                                        notTriggered = true;
                                    }

                                    var checkTrigger = this.CheckLssIdentRunning();
                                    if (checkTrigger == null || checkTrigger.HasError)
                                    {
                                        this.Log?.Create()
                                            .Level(LogLevel.Warning)
                                            .Text("CheckLssIdentRunning was not successful (3).")
                                            .Write();
                                        deviceFault = true;
                                        continue;
                                    }

                                    isFinished = checkTrigger.ResultObject;
                                    deviceFault = this.GetWarnState() == 2;
                                } while (isFinished && !notTriggered && !deviceFault);
                            }

                            // After the third pass the inverter is disabled and the three 2DE0
                            // settings are zeroed, whatever the pass's outcome.
                            this.DisableInverter();
                            // Q parameters are not necessary anymore, will be measured again if needed
                            this.Write(IndexId2DE0Sub15, 0); //lost load absolut for Q-part
                            this.Write(IndexId2DE0Sub16, 0); //lost load relativ for Q-part
                            this.Write(IndexId2DE0Sub18, 0); //Q-part limit amplification (VpQ is not active yet)
                            if (deviceFault)
                            {
                                this.Log?.Create()
                                    .Level(LogLevel.Warning)
                                    .Text("Test was interupted by drive error (3).")
                                    .Write();
                                result = new Result(PredefinedError.DeviceFault);
                            }

                            if (notTriggered)
                            {
                                this.Log?.Create()
                                    .Level(LogLevel.Warning)
                                    .Text("Lss measurement missed (3).")
                                    .Write();
                                result = new Result(PredefinedError.OscilloscopeStartTriggerMissed);
                            }

                            if (!deviceFault && !notTriggered)
                            {
                                checkLssIdentRun = this.LssIdentSuccessful();
                                if (checkLssIdentRun == null || !checkLssIdentRun.ResultObject || checkLssIdentRun.HasError)
                                {
                                    this.Log?.Create()
                                        .Level(LogLevel.Warning)
                                        .Text("LssIdentSuccessful not fullfilled.")
                                        .Write();
                                    result = new Result(PredefinedError.MeasurementFailed);
                                }
                            }
                        }
                    }
                }
            }

            // Restores the two values read at the start; reached from every path after those
            // reads.
            this.Write(readP2825.ResultObject.ParameterValue); //SatIdRelative
            this.Write(readP2824.ResultObject.ParameterValue); //NumberOfSatEvaluation
            return result;
        }

        /// <summary>
        /// Chains scope setup, excitation and recording, and the FFT; each stage's error result is
        /// returned as is. Exceptions are logged with their stack trace and rethrown, so
        /// OptimizeCurrentControl turns them into InternalFault.
        /// </summary>
        private IResult MeasureBodeData()
        {
            try
            {
                var boScopeResult = this.ParameterizeBodeOscilloscope();
                if (boScopeResult.HasError)
                {
                    this.Log?.Create()
                        .Level(LogLevel.Warning)
                        .Text("ParameterizeBodeOscilloscope not successful.")
                        .Write();
                    return boScopeResult;
                }

                var boTimeResult = this.GetBodeTimeCourse();
                if (boTimeResult.HasError)
                {
                    this.Log?.Create()
                        .Level(LogLevel.Warning)
                        .Text("GetBodeTimeCourse not successful.")
                        .Write();
                    return boTimeResult;
                }

                // Guards the FFT, which needs stored scope data in timeCourse.
                if (!this.BodeDataAvailable)
                {
                    this.Log?.Create()
                        .Level(LogLevel.Warning)
                        .Text("BodeData not available.")
                        .Write();
                    return new Result(PredefinedError.FileUploadFailed);
                }

                if (!this.CalculateBodeFFT())
                {
                    this.Log?.Create()
                        .Level(LogLevel.Warning)
                        .Text("CalculateBodeFFT nor successful.")
                        .Write();
                    return new Result(PredefinedError.InternalFault);
                }

                return new Result(null);
            }
            catch (Exception e)
            {
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text(e.Message)
                    .Write();
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text(e.StackTrace)
                    .Write();
                throw;
            }
        }

        /// <summary>
        /// Looks up three oscilloscope symbol offsets, stops when the scope status shows it in use,
        /// then writes the scope configuration: 2048 samples, the three offsets as signal addresses
        /// and a falling-edge trigger on the first signal. The recording is not started here;
        /// GetBodeTimeCourse writes the start mode.
        /// </summary>
        private IResult ParameterizeBodeOscilloscope()
        {
            var isqSolllFiltOszOffsetResult = this.Sequence.GetOscilloscopeSymbolOffset("A.pmtask16->s32_isq_soll_filt");
            if (isqSolllFiltOszOffsetResult.HasError)
            {
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text("A.pmtask16->s32_isq_soll_filt not found.")
                    .Write();
                return new Result(PredefinedError.UnknownVariable);
            }

            int isqSollFiltOszOffset = isqSolllFiltOszOffsetResult.ResultObject;

            var isqOszOffsetResult = this.Sequence.GetOscilloscopeSymbolOffset("A.pmtask16->s32_isq");
            if (isqOszOffsetResult.HasError)
            {
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text("A.pmtask16->s32_isq not found.")
                    .Write();
                return new Result(PredefinedError.UnknownVariable);
            }

            int isqOszOffset = isqOszOffsetResult.ResultObject;

            var mfeTriggerOszOffsetResult = this.Sequence.GetOscilloscopeSymbolOffset("A.pmtask04->s32_mfe_trigger");
            if (mfeTriggerOszOffsetResult.HasError)
            {
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text("A.pmtask16->s32_mfe_trigger not found.")
                    .Write();
                return new Result(PredefinedError.UnknownVariable);
            }

            int mfeTriggerOszOffset = mfeTriggerOszOffsetResult.ResultObject;

            var p2616Sub0 = this.Read(IndexId2616Sub0);
            if (p2616Sub0.HasError)
            {
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text("Reading of 0x2616 not successful.")
                    .Write();
                return new Result(PredefinedError.CommunicationFault);
            }

            // Example: status 0x16 masks to 6 and counts as in use; 0x13 masks to 3 and setup
            // continues.
            int oszStatus = Convert.ToInt32(p2616Sub0.ResultObject.ParameterValue.DeviceValue);
            oszStatus &= 0xF;

            if (oszStatus == 2 || oszStatus == 6)
            {
                //already in use
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text("Oszi in use.")
                    .Write();
                return new Result(PredefinedError.OscilloscopeInUse);
            }

            this.Write(IndexId2605Sub0, 62500.0); // sample Rate = 62,5kHz
            this.Write(IndexId2606Sub0, 2048); // number of samples
            this.Write(IndexId2613Sub2, 1); // cycle time in spl1
            this.Write(IndexId2613Sub3, 1); // cycle time in spl2
            this.Write(IndexId2613Sub4, 1); // cycle time in spl4
            this.Write(IndexId2609Sub2, isqSollFiltOszOffset); // address for signalG1
            this.Write(IndexId2609Sub3, isqOszOffset); // address for signalG2
            this.Write(IndexId2609Sub4, mfeTriggerOszOffset); // address for signalG3
            this.Write(IndexId2607Sub0, 3); // data width of G1-G3
            this.Write(IndexId2610Sub0, 1); // active signals
            this.Write(IndexId2611Sub0, 0); // active signal states
            this.Write(IndexId2612Sub1, 1); // trigger source = signal G1
            this.Write(IndexId2612Sub2, 0); // trigger edge = falling

            return new Result(null);
        }

        /// <summary>
        /// Saves eleven parameters, bends them for the measurement, and restores them afterwards.
        /// The current limits 60E0/60E1 are raised to at least 20 and restored only if they were
        /// changed. Scope data is stored only if the scope finished without timeout or fault.
        /// </summary>
        private IResult GetBodeTimeCourse()
        {
            // The controller has to be inhibited; otherwise nothing is changed.
            if (!this.ControllerIsInhibited())
            {
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text("Device seems to be in use. Processing will not continue.")
                    .Write();
                return new Result(PredefinedError.DeviceNotInRightState);
            }

            var readP2824 = this.Read(IndexId2824Sub0);
            var readP2825 = this.Read(IndexId2825Sub0);
            var readP60E0 = this.Read(IndexId60E0Sub0);
            var readP60E1 = this.Read(IndexId60E1Sub0);
            var readP2944Sub3 = this.Read(IndexId2944Sub3);
            var readP2944Sub6 = this.Read(IndexId2944Sub6);
            var readP2945 = this.Read(IndexId2945Sub0);
            var readP2820Sub1 = this.Read(IndexId2820Sub1);
            var readP2837Sub1 = this.Read(IndexId2837Sub1);
            var readP2837Sub2 = this.Read(IndexId2837Sub2);
            var readP2837Sub5 = this.Read(IndexId2837Sub5);
            // Any failed backup read aborts before the first write, so no parameter is left
            // changed.
            if (readP2824.HasError || readP2825.HasError || readP60E0.HasError || readP60E1.HasError || readP2944Sub3.HasError || readP2944Sub6.HasError || readP2945.HasError || readP2820Sub1.HasError || readP2837Sub1.HasError || readP2837Sub2.HasError || readP2837Sub5.HasError)
            {
                return new Result(PredefinedError.CommunicationFault);
            }

            this.Write(IndexId2824Sub0, 0); // input = ID feedback
            this.Write(IndexId2825Sub0, 12); // ID-setpoint = 1% IrN (1,5% for HVMH motors)
            this.Write(IndexId2837Sub5, 1); // I setpoint filter 1st order active
            this.Write(IndexId2837Sub1, 1000); // Speed setpoint filter max frequency = 1kHz
            this.Write(IndexId2837Sub2, 10.0); // Speed setpoint filter dampening = 10%

            // Example: 60E0 at 15 is raised to 20 and set back to 15 afterwards; at 25 it is
            // neither raised nor rewritten.
            var ii86RatedCurrentPercent = Convert.ToInt32(readP60E0.ResultObject.ParameterValue.Value);
            var flagRestoreB = false;
            if (ii86RatedCurrentPercent < 20)
            {
                this.Write(IndexId60E0Sub0, 20.0);
                flagRestoreB = true;
            }

            var ii87RatedCurrentPercent = Convert.ToInt32(readP60E1.ResultObject.ParameterValue.Value);

            var flagRestoreC = false;
            if (ii87RatedCurrentPercent < 20)
            {
                this.Write(IndexId60E1Sub0, 20.0);
                flagRestoreC = true;
            }

            // remove nonlin. load torque + remove speed-dependant load torque.
            this.Write(IndexId2944Sub3, 0); //-->disable wf

            // remove friction
            this.Write(IndexId2944Sub6, 0); //-->disable fm_f

            // put brake timeout to 400ms
            this.Write(IndexId2945Sub0, 400); //-->2945.0

            //read reaction to 1-phase-failure
            if (this.Sequence.HasHangingLoad)
            {
                //hanging load
                this.Write(IndexId2820Sub1, 2);
            }

            // Start mode 2 is written last, just before the inverter is enabled; it is reset to 3
            // at the very end.
            this.Write(IndexId2604Sub0, 2); // start mode = single infinity without shift
            var result = new Result(null);

            var deviceFault = false;
            var reachedOscFinishedLevel = false;
            if (this.EnableInverter(false).HasError)
            {
                result = new Result(PredefinedError.CommunicationFault);
            }
            else
            {
                // The polling window is 10 s for the standard application frame and 20 s
                // otherwise.
                var timeout = 10;
                if (this.Sequence.ApplicationController.ApplicationFrame != ApplicationFrames.Standard)
                {
                    timeout = 20;
                }

                DateTime finishedWithoutTriggerTime = DateTime.Now.AddSeconds(timeout);
                // Polling ends when CheckOscIsRunning returns false, when the window has passed,
                // or when warn state 2 appears.
                do
                {
                    Thread.Sleep(1000);
                    if (DateTime.Now > finishedWithoutTriggerTime)
                    {
                        // Set only on timeout; it then blocks storing the scope data below.
                        reachedOscFinishedLevel = true;
                    }

                    deviceFault = this.GetWarnState() == 2;
                } while (this.CheckOscIsRunning() && !reachedOscFinishedLevel && !deviceFault);
            }

            // Disabled before the restores, on every path including a failed enable.
            this.DisableInverter();
            if (deviceFault)
            {
                this.Log?.Create()
                .Level(LogLevel.Warning)
                .Text("GetBodeTimeCourse: Device Fault")
                .Write();
                result = new Result(PredefinedError.DeviceFault);
            }
            // Checked after the fault check, so a timeout takes precedence in the returned result.
            if (reachedOscFinishedLevel)
            {
                this.Log?.Create()
                    .Level(LogLevel.Warning)
                    .Text("GetBodeTimeCourse: timeOut")
                    .Write();
                result = new Result(PredefinedError.OscilloscopeStartTriggerMissed);
            }

            // Backups are written back whether or not the recording succeeded; 60E0 and 60E1 only
            // when they were raised.
            this.Write(readP2820Sub1.ResultObject.ParameterValue);
            this.Write(readP2945.ResultObject.ParameterValue);
            this.Write(readP2944Sub3.ResultObject.ParameterValue); //-->disable load torque
            this.Write(readP2944Sub6.ResultObject.ParameterValue); //-->disable stiction
            this.Write(readP2837Sub2.ResultObject.ParameterValue);
            this.Write(readP2837Sub1.ResultObject.ParameterValue);
            this.Write(readP2837Sub5.ResultObject.ParameterValue);
            if (flagRestoreB)
            {
                this.Write(readP60E0.ResultObject.ParameterValue);
            }

            if (flagRestoreC)
            {
                this.Write(readP60E1.ResultObject.ParameterValue);
            }

            this.Write(readP2825.ResultObject.ParameterValue);
            this.Write(readP2824.ResultObject.ParameterValue);
            // After a failed enable both flags stay false, so samples are still stored, but the
            // error result already stops MeasureBodeData before the FFT.
            if (!reachedOscFinishedLevel && !deviceFault)
            {
                // Passes timeCourse to StoreScopeData; CalculateBodeFFT reads the array next.
                this.StoreScopeData(this.timeCourse, 3, 1, 4, 4, 4, 0);
                this.BodeDataAvailable = true;
            }
            else
            {
                this.BodeDataAvailable = false;
            }

            this.Write(IndexId2604Sub0, 3); // reset to "oo + HST"
            return result;
        }

        /// <summary>
        /// Transforms timeCourse[0] as input and timeCourse[1] as output and builds 256 points from
        /// bins 1 to 256, skipping bin 0. Gain is 20 · log10(|out| / |in|) in dB and phase comes
        /// from Fitting.CalculatePhase; both are smoothed before replacing the measured rows.
        /// Returns true whenever it finishes; problems surface as exceptions.
        /// </summary>
        private bool CalculateBodeFFT()
        {
            var nFramesFt = 256;
            var bodePhase = new double[nFramesFt];
            var bodeGain = new double[nFramesFt];

            // FFT, frequency correction and LP in time ranges
            var ft1 = FourierAnalysis.AnalyseFast(this.timeCourse[0]);
            var ft2 = FourierAnalysis.AnalyseFast(this.timeCourse[1]);

            var expectedLengt = ft1.AbsoluteValues.Length;
            var bodeFrequency = new double[nFramesFt];
            for (var i = 0; i < nFramesFt; i++)
            {
                // Needs at least 257 bins in both transforms.
                var absIn = ft1.AbsoluteValues[i + 1];
                var absOut = ft2.AbsoluteValues[i + 1];
                var phIn = ft1.Phasing[i + 1];
                var phOut = ft2.Phasing[i + 1];
                bodeGain[i] = 20.0 * Math.Log10(absOut / absIn);
                bodePhase[i] = Fitting.CalculatePhase(phIn, phOut);
                // Bin spacing is 1e6 / 62.5 / (2 · length) Hz; e.g. with 1024 values that is 16000
                // / 2048 = 7.8125 Hz, so i = 0 maps to 7.8125 Hz.
                bodeFrequency[i] = (i + 1) * 1e6 / SampleRate / (2.0 * expectedLengt); // in Hz
            }

            //smooth phase and gain curve
            bodePhase = SignalTransformation.Smooth(bodePhase, 0);
            // Smoothing runs before the rows are replaced, so the properties never hold unsmoothed
            // data.
            bodeGain = SignalTransformation.Smooth(bodeGain, 0);

            this.FrequencyCurveMeasured[0] = bodeFrequency;
            this.FrequencyCurveMeasured[1] = bodeGain;
            this.FrequencyCurveMeasured[2] = bodePhase;

            return true;
        }

        /// <summary>
        /// Fits the measured gain and phase with Fitting.FitCTRL_PT2_mTz and, if it converged,
        /// evaluates the model e^(−jωTsi) / (1 − ω²T2² + jωT1) at each measured frequency. T1, T2
        /// and Tsi are copied to Sequence.FittingResult even when the fit did not converge, and
        /// Export, CalcOptGain and WriteSimParameterValues read them from there.
        /// </summary>
        private FittingResult FitBodeCurrentControlLoop()
        {
            // The fitted rows get the measured length even when the fit does not converge.
            double[] calcFrq = new double[this.FrequencyCurveMeasured[0].Length];
            double[] calcMag = new double[this.FrequencyCurveMeasured[0].Length];
            double[] calcArg = new double[this.FrequencyCurveMeasured[0].Length];

            var fittingResult = Fitting.FitCTRL_PT2_mTz(this.FrequencyCurveMeasured[0], this.FrequencyCurveMeasured[1], this.FrequencyCurveMeasured[2]);
            //for the fitted result - PT1 of the transfer function
            if (fittingResult.Converged)
            {
                for (var i = 0; i < this.FrequencyCurveMeasured[0].Length; i++)
                {
                    calcFrq[i] = this.FrequencyCurveMeasured[0][i];
                    // ω in rad/s from the frequency in Hz; xFit and yFit are the real and
                    // imaginary parts of the denominator, and the cosine and sine of ωTsi apply
                    // the dead time.
                    var fw = calcFrq[i] * 2.0 * Math.PI;
                    var xFit = 1.0 - fw * fw * fittingResult.T2 * fittingResult.T2;
                    var yFit = fw * fittingResult.T1;
                    var z2 = xFit * xFit + yFit * yFit;
                    var cosw = Math.Cos(fw * fittingResult.Tsi);
                    var sinw = Math.Sin(fw * fittingResult.Tsi);
                    var pReal = (((xFit * cosw) - (yFit * sinw)) / z2);
                    var pImg = -(((yFit * cosw) + (xFit * sinw)) / z2);

                    var magnitude = Math.Sqrt((pReal * pReal) + (pImg * pImg));
                    // Example: at ω = 0 the model equals 1, giving 0 dB and 0°.
                    calcMag[i] = 20.0 * Math.Log10(magnitude);
                    calcArg[i] = (Math.Atan2(pImg, pReal) * 180.0) / Math.PI;
                }
            }

            // Replaced after every call, with zero rows when the fit did not converge.
            this.FrequencyCurveFitted[0] = calcFrq;
            this.FrequencyCurveFitted[1] = calcMag;
            this.FrequencyCurveFitted[2] = calcArg;
            this.Sequence.FittingResult.T1 = fittingResult.T1;
            this.Sequence.FittingResult.T2 = fittingResult.T2;
            this.Sequence.FittingResult.Tsi = fittingResult.Tsi;
            return fittingResult;
        }

        /// <summary>
        /// Returns the frequency of the first point whose gain is below −3 dB while the previous
        /// one was above, without interpolation; e.g. gains −1, −2.5, −3.4 return the third
        /// frequency. −1.0 means no crossing, which includes curves with fewer than two points.
        /// </summary>
        private double Search3dBFrequency()
        {
            var i = 1;
            var startFlag = false;

            //Search start
            for (; i < this.FrequencyCurveMeasured[0].Length; i++)
            {
                if (this.FrequencyCurveMeasured[1][i - 1] > -3.0 && this.FrequencyCurveMeasured[1][i] < -3.0)
                {
                    startFlag = true;
                    break;
                }
            }

            return startFlag ? this.FrequencyCurveMeasured[0][i] : -1.0;
        }

        /// <summary>
        /// Evaluates the fitted model from 1 to 1000 Hz in 1 Hz steps and returns the input gain
        /// unchanged when its peak magnitude lies within ±0.5 dB. Otherwise it derives terms at 10
        /// Hz, at the −45° crossing and at the peak, searches a dead time, computes T1 and T2, and
        /// scales the gain in 0.1 % steps until the predicted peak lands inside the band. A return
        /// of −1 means T1 or T2 came out non-positive. Raising the gain needs increasingAllowed.
        /// </summary>
        private double CalcOptGain(double vp0x2941, double vpAdapt, double tn, bool increasingAllowed)
        {
            var vpAct = vp0x2941 * vpAdapt;
            double freqAt10, freqAt90, freqAt90_d, freqAt1000, magAt90_d;
            freqAt90 = freqAt10 = freqAt90_d = 0;
            // The model math uses the adapted gain vpAct, but the returned gain scales the
            // unadapted vp0x2941.
            freqAt1000 = magAt90_d = 0;
            var gResonance = false;
            var Gc = new Complex(0, 0);
            var phaselimit = new Complex(0, 0);
            var GcAtResonance = new Complex(0, 0);
            var GcAt1000 = new Complex(0, 0);
            double phaseAtSmallFreq = 0.0;

            //find resonance
            for (var i = 1; i <= 1000; i++)
            {
                //Hz
                var w = (double)i;
                var x = 2.0 * Math.PI * w;
                var xFit = 1 - x * x * this.Sequence.FittingResult.T2 * this.Sequence.FittingResult.T2;
                var yFit = x * this.Sequence.FittingResult.T1;
                double z2 = (xFit * xFit) + (yFit * yFit);
                var cosw = Math.Cos(x * this.Sequence.FittingResult.Tsi);
                var sinw = Math.Sin(x * this.Sequence.FittingResult.Tsi);
                var pReal = xFit * cosw - yFit * sinw;
                pReal /= z2;
                var pImg = -(yFit * cosw + xFit * sinw);
                pImg /= z2;

                var magnitude = Math.Sqrt(pReal * pReal + pImg * pImg);
                var phase = Math.Atan2(pImg, pReal) * 180.0 / Math.PI;

                //search phaselimit
                if (i == 10)
                {
                    // The 10 Hz point serves as the low-frequency reference for the terms derived
                    // below.
                    freqAt10 = w;
                    Gc = new Complex(pReal, pImg);
                }

                // First downward crossing of −45°, compared with the previous frequency; at 1 Hz
                // the previous phase is the initial 0.
                if (phaseAtSmallFreq > (-45.0) && phase < (-45.0) && !gResonance)
                {
                    freqAt90 = w;
                    phaselimit = new Complex(pReal, pImg);
                    gResonance = true;
                }

                phaseAtSmallFreq = phase;

                //search first resonance
                if (i == 1000)
                {
                    // The 1000 Hz point is kept as fallback for the peak.
                    freqAt1000 = w;
                    GcAt1000 = new Complex(pReal, pImg);
                }

                // Tracks the peak magnitude; since the start value is 0, the first frequency is
                // always taken.
                if (magnitude <= magAt90_d)
                {
                    continue;
                }

                magAt90_d = magnitude;
                freqAt90_d = w;
                GcAtResonance = new Complex(pReal, pImg);
            }

            // When the peak does not lie above the −45° crossing, the 1000 Hz point stands in for
            // it.
            if (freqAt90_d <= freqAt90)
            {
                freqAt90_d = freqAt1000;
                GcAtResonance = GcAt1000;
                magAt90_d = GcAtResonance.Magnitude;
            }

            var nonConvergenceFlag = false;
            var modOutHighFlag = false;

            // Example: peak magnitude 1.1 is 0.83 dB, above 0.5, so the gain has to fall; 0.9 is
            // −0.92 dB and raises the gain only when increasing is allowed.
            var tmpFlagMod = 20.0 * Math.Log10(magAt90_d);
            if (tmpFlagMod > 0.5)
            {
                nonConvergenceFlag = true;
            }

            if (tmpFlagMod < -0.5)
            {
                modOutHighFlag = increasingAllowed;
            }

            // Within ±0.5 dB, or too low while increasing is not allowed, the gain is returned
            // unchanged.
            var parameterModFlag = !(nonConvergenceFlag || modOutHighFlag);

            if (parameterModFlag)
            {
                return vp0x2941;
            }

            var w1 = 2 * Math.PI * freqAt10;
            // p0 / p1 equals vpAct(1 + jωtn) / (jωtn), so g0 = C / G − C with C that expression
            // and G the model value; if G were CP / (1 + CP), this would be 1 / P.
            var p0 = new Complex(vpAct, vpAct * tn * w1);
            var p1 = new Complex(0.0, tn * w1);
            var g0 = (p0 / (Gc * p1)) - (p0 / p1);

            var w2 = 2 * Math.PI * freqAt90;
            p0 = new Complex(vpAct, vpAct * tn * w2);
            p1 = new Complex(0.0, tn * w2);
            // Same derivation at the −45° crossing, replacing the stored model value.
            phaselimit = (p0 / (phaselimit * p1)) - (p0 / p1);

            var w3 = 2 * Math.PI * freqAt90_d;
            p0 = new Complex(vpAct, vpAct * tn * w3);
            p1 = new Complex(0.0, tn * w3);
            // Same derivation at the peak frequency, replacing the stored model value.
            GcAtResonance = (p0 / (GcAtResonance * p1)) - (p0 / p1);

            // Frequency differences used to rotate the low and −45° terms by a trial dead time.
            var w31 = w3 - w1;
            var w32 = w3 - w2;
            var wAct3 = w1 / (w2 - w1);
            var wAct2 = w3 / (w2 - w1);

            // Dead time is tried from 1 µs in 0.1 µs steps, 10000 steps up to about 1.0009 ms,
            // keeping the value with the smallest complex mismatch against the peak term.
            var aStep = 1e-6;
            var bestDeadTime = aStep;
            var minDelta = 10000000.0;
            double deltaBa;

            //reduce calculatin time by magnitude approach
            for (var dDelta = 0; dDelta < 10000; dDelta++)
            {
                var rotation1 = new Complex(Math.Cos(w31 * aStep), Math.Sin(w31 * aStep));
                var rotation2 = new Complex(Math.Cos(w32 * aStep), Math.Sin(w32 * aStep));
                p0 = g0 * rotation1;
                p1 = phaselimit * rotation2;
                deltaBa = Complex.Abs(p0 - ((wAct3) * (p1 - p0)) + ((wAct2) * (p1 - p0)) - (GcAtResonance));
                if (deltaBa < minDelta)
                {
                    bestDeadTime = aStep;
                    minDelta = deltaBa;
                }

                aStep += 1e-7;
            }

            // The best dead time is removed from the low and −45° terms before T2 and T1 are taken
            // from their real parts.
            var shift1 = new Complex(Math.Cos(w1 * bestDeadTime), Math.Sin(-w1 * bestDeadTime));
            var shift2 = new Complex(Math.Cos(w2 * bestDeadTime), Math.Sin(-w2 * bestDeadTime));
            p1 = new Complex(0.0, w2 - w1);
            p0 = ((phaselimit * shift2) - (g0 * shift1)) / p1;
            var t2 = p0.Real;
            // A non-positive T2 or T1 ends the calculation with −1, which callers treat as not
            // verifiable.
            if (t2 <= 0.0)
            {
                return -1.0;
            }

            p0 = (g0 * shift1) - (wAct3) * ((phaselimit * shift2) - (g0 * shift1));
            var t1 = p0.Real;

            if (t1 <= 0.0)
            {
                return -1.0;
            }

            // Terms at the peak frequency used to predict the loop magnitude for a trial gain
            // factor.
            var w0 = 2 * Math.PI * freqAt90_d;
            var gLoop = new Complex(Math.Cos(w0 * bestDeadTime), Math.Sin(w0 * bestDeadTime));
            var gFoldGov = new Complex(1.0, w0 * tn);
            p1 = new Complex(0.0, w0 * tn) * gLoop * t1;
            p0 = -(w0 * w0 * tn) * gLoop * t2;
            // aStep now holds the gain factor, starting at 1.
            aStep = 1.0;
            var iteration = 0;

            // Each pass evaluates the predicted magnitude with the current factor and then steps
            // it by ×1.001 when raising or ×0.999 when lowering, so the returned factor is one
            // step past the first that met the bound. After 2001 passes it stops anyway, which
            // caps the factor near 1.001^2001 ≈ 7.39 or 0.999^2001 ≈ 0.135.
            while (!parameterModFlag)
            {
                iteration++;

                var gtest = gFoldGov + (p1 / (vpAct * aStep)) + (p0 / (vpAct * aStep));

                deltaBa = Complex.Abs(gFoldGov / gtest);
                deltaBa = 20.0 * Math.Log10(deltaBa);

                if (modOutHighFlag)
                {
                    aStep *= 1.001;
                    if (deltaBa > (-0.5))
                    {
                        parameterModFlag = true;
                    }
                }

                if (nonConvergenceFlag)
                {
                    aStep *= 0.999;
                    if (deltaBa < 0.5)
                    {
                        parameterModFlag = true;
                    }
                }

                // continue only jumps to the loop condition, so a bound met within 2000 passes
                // still ends the loop.
                if (iteration <= 2000)
                {
                    continue;
                }

                parameterModFlag = true;
            }

            // Example: input 10 and final factor 1.05 return 10.5.
            return vp0x2941 * aStep;
        }

        /// <summary>
        /// Maps chop frequency text to an adaptation factor by substring after removing spaces;
        /// e.g. a line ending in 8 kHz becomes …8kHz, matches 8k and gives 0.829. The checks run
        /// from 1k upward and the first match wins; text without any match gives 1.0.
        /// </summary>
        private static double VpAdaptFromFchop(string line)
        {
            double vpAdaptFchop;
            // Removing spaces lets 8 k and 8k match alike.
            var help = line.Replace(" ", "");
            if (help.Contains("1k"))
            {
                vpAdaptFchop = 0.25;
            }
            else if (help.Contains("2k"))
            {
                vpAdaptFchop = 0.318;
            }
            else if (help.Contains("4k"))
            {
                vpAdaptFchop = 0.533;
            }
            else if (help.Contains("8k"))
            {
                vpAdaptFchop = 0.829;
            }
            else if (help.Contains("16k"))
            {
                vpAdaptFchop = 1.0;
            }
            else
            {
                vpAdaptFchop = 1.0;
            }
            return vpAdaptFchop;
        }

        /// <summary>
        /// Writes the fitted times in microseconds, e.g. Tsi 0.00025 s becomes 250.
        /// </summary>
        private void WriteSimParameterValues()
        {
            this.Write(IndexId2923Sub12, this.Sequence.FittingResult.Tsi * 1000000);
            this.Write(IndexId2923Sub13, this.Sequence.FittingResult.T1 * 1000000);
            this.Write(IndexId2923Sub14, this.Sequence.FittingResult.T2 * 1000000);
        }

        /// <summary>
        /// Writes back the backed-up saturation table 2C04.1 to 2C04.17 and, with q-part, 2C04.19
        /// and the 18 entries of 2C09. Callers check only 2C04.1 in the restore list, so the other
        /// entries are expected to have been backed up together with it.
        /// </summary>
        private void RestoreLssTab()
        {
            var parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C04Sub1];
            this.Write(parameterValue);

            parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C04Sub2];
            this.Write(parameterValue);

            parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C04Sub3];
            this.Write(parameterValue);

            parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C04Sub4];
            this.Write(parameterValue);

            parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C04Sub5];
            this.Write(parameterValue);

            parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C04Sub6];
            this.Write(parameterValue);

            parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C04Sub7];
            this.Write(parameterValue);

            parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C04Sub8];
            this.Write(parameterValue);

            parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C04Sub9];
            this.Write(parameterValue);

            parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C04Sub10];
            this.Write(parameterValue);

            parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C04Sub11];
            this.Write(parameterValue);

            parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C04Sub12];
            this.Write(parameterValue);

            parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C04Sub13];
            this.Write(parameterValue);

            parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C04Sub14];
            this.Write(parameterValue);

            parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C04Sub15];
            this.Write(parameterValue);

            parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C04Sub16];
            this.Write(parameterValue);

            parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C04Sub17];
            this.Write(parameterValue);

            // 2C04.18 is not part of this restore; OptimizeCurrentControl writes or restores it
            // separately.
            if (this.Sequence.LsqExists)
            {
                parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C04Sub19];
                this.Write(parameterValue);


                // write all values of lss_tab_lost_load
                //LSS_TAB_LOSS_LOAD.ID_0_ABS
                parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C09Sub1];
                this.Write(parameterValue);

                //LSS_TAB_LOSS_LOAD.ID_1_ABS
                parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C09Sub2];
                this.Write(parameterValue);

                //LSS_TAB_LOSS_LOAD.ID_2_ABS
                parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C09Sub3];
                this.Write(parameterValue);

                //LSS_TAB_LOSS_LOAD.ID_3_ABS
                parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C09Sub4];
                this.Write(parameterValue);

                //LSS_TAB_LOSS_LOAD.ID_4_ABS
                parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C09Sub5];
                this.Write(parameterValue);

                //LSS_TAB_LOSS_LOAD.ID_5_ABS
                parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C09Sub6];
                this.Write(parameterValue);

                //LSS_TAB_LOSS_LOAD.ID_6_ABS
                parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C09Sub7];
                this.Write(parameterValue);

                //LSS_TAB_LOSS_LOAD.ID_7_ABS
                parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C09Sub8];
                this.Write(parameterValue);

                //LSS_TAB_LOSS_LOAD.ID_8_ABS
                parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C09Sub9];
                this.Write(parameterValue);

                //LSS_TAB_LOSS_LOAD.ID_9_ABS
                parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C09Sub10];
                this.Write(parameterValue);

                //LSS_TAB_LOSS_LOAD.ID_10_ABS
                parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C09Sub11];
                this.Write(parameterValue);

                //LSS_TAB_LOSS_LOAD.ID_11_ABS
                parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C09Sub12];
                this.Write(parameterValue);

                //LSS_TAB_LOSS_LOAD.ID_12_ABS
                parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C09Sub13];
                this.Write(parameterValue);

                //LSS_TAB_LOSS_LOAD.ID_13_ABS
                parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C09Sub14];
                this.Write(parameterValue);

                //LSS_TAB_LOSS_LOAD.ID_14_ABS
                parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C09Sub15];
                this.Write(parameterValue);

                //LSS_TAB_LOSS_LOAD.ID_15_ABS
                parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C09Sub16];
                this.Write(parameterValue);

                //LSS_TAB_LOSS_LOAD.ID_16_ABS
                parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C09Sub17];
                this.Write(parameterValue);

                //LSS_TAB_LOSS_LOAD.ID_0_REL
                parameterValue = this.Sequence.ParameterValuesRestoreList[IndexId2C09Sub18];
                this.Write(parameterValue);
            }
        }

        /// <summary>
        /// Polls 2D40.1 once per second until it drops below level, a read fails, or time seconds
        /// have passed, reporting the value and level while waiting. It returns nothing, so callers
        /// go on whatever the outcome.
        /// </summary>
        private void WaitForIxt(int level, double time, IProgress<StateAndProgress> progress)
        {
            var deviceFault = false;
            var timeout = false;
            var flag = true;
            var timeOutTime = DateTime.Now.AddSeconds(time);
            do
            {
                // The timeout is checked before the read, so one more read and sleep follow once
                // the time is up.
                if (DateTime.Now > timeOutTime)
                {
                    timeout = true;
                }

                var ixtValue = this.Read(IndexId2D40Sub1);
                // Example with level 10: a reading of 25 reports WaitingForIxt with 25 and 10; a
                // reading of 8 reports plain Running and ends the loop after the sleep.
                var ixtQValue = ixtValue.ResultObject == null || ixtValue.HasError
                    ? 0
                    : Convert.ToInt32(ixtValue.ResultObject.ParameterValue.Value);

                if (ixtValue.ResultObject == null || ixtValue.HasError)
                {
                    deviceFault = true;
                }
                else if (ixtQValue < level)
                {
                    flag = false;
                    progress?.Report(new StateAndProgress(Status.Running));
                }
                else
                {
                    progress?.Report(new StateAndProgress(Status.Running, RunningStateDetail.WaitingForIxt, ixtQValue, level));
                }

                // The sleep also follows the last read, so every call takes at least one second.
                Thread.Sleep(1000);
            }
            while (flag && !timeout && !deviceFault);
        }
    }
}
