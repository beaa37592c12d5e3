/*
 * Runs each commissioning step against simulated servo drives and checks both the step's result
 * and the drive parameters it leaves behind. The xUnit class fixture supplies the drives, and each
 * test gets a sequence from Connect, naming the drive set-up it needs. A step is started through
 * RunToEnd, which is given the step, a test for when the run has ended and the action that starts
 * it. Parameters are then read back by index and subindex with Value. Oscillating wraps a run in a
 * using block, so it applies only while the step runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CommissioningSequence.Steps;
using CommissioningSequence.Tools;
using Xunit;
using static CommissioningSequence.Tests.ServoDrives;

namespace CommissioningSequence.Tests
{
    /// <summary>The steps of the commissioning sequence on servo drives of the LD2 server's stand-in.</summary>
    public sealed class StepTests : IClassFixture<ServoDrives>
    {
        /// <summary>
        /// One fixture instance is shared by every test in this class, so each test connects its
        /// own sequence instead of keeping state here.
        /// </summary>
        private readonly ServoDrives drives;

        public StepTests(ServoDrives drives)
        {
            this.drives = drives;
        }

        [Fact]
        public void SpeedControllerGainIsSetForManualSettingAndAdaptedIterativelyUpToOscillation()
        {
            Sequence sequence = this.drives.Connect(SpeedController);
            var step = new SpeedCtrlInitialStep(sequence) { Method = SpeedCtrlInitialStep.InitializationMethod.ManualSetting };

            // A status back at NotRunning marks the end of the run; the manual setting is started
            // through the hidden parametrization.
            RunToEnd(step, () => step.StatusAndProgress.Status == Step.Status.NotRunning, step.StartHiddenParametrizationForManualSetting);
            // The step is left forward before the checks, so the values below are the ones present
            // after leaving it.
            sequence.Leave(step, Sequence.Navigation.NavigateForward);

            Assert.Equal(ResultValue.Successful, step.Result.Value);
            Assert.Equal(1.0, sequence.DrzVpDetermination);
            // Mechanical start-up time 0.001 kg m² · 3000 rpm / 10 Nm, ten times, as the resonance factor.
            Assert.Equal(0.1 * Math.PI, Value(sequence, 0x2904, 0), 9);
            Assert.Equal(20.0, Value(sequence, 0x2900, 2));

            // The same step, already holding the manual-setting result of 1.0, now adapts
            // iteratively from that gain.
            step.Method = SpeedCtrlInitialStep.InitializationMethod.AdaptIteratively;
            // The speed gain counts as oscillating above 1.25; the second limit, double.MaxValue,
            // is never passed.
            using (Oscillating(sequence, 1.25, double.MaxValue))
            {
                RunToEnd(step, () => step.StatusAndProgress.Status == Step.Status.NotRunning, () => step.StartIterativeAdaption(CancellationToken.None));
            }

            // Vp rises by 10 %, growing 5 % a step, from 1: 1.1, 1.205, 1.31525 oscillates; a quarter of it is kept.
            Assert.Equal(ResultValue.Successful, step.Result.Value);
            // 0.25 · 1.31525 = 0.3288125, which is both the sequence's value and the gain written
            // to 0x2900 subindex 1.
            Assert.Equal(0.25 * 1.31525, sequence.DrzVpDetermination, 9);
            Assert.Equal(0.25 * 1.31525, Value(sequence, 0x2900, 1), 9);
            Assert.Equal(3000.0, Value(sequence, 0x6048, 1));
            // A controlword of 6 after the run is the same value the enabled drive keeps in the
            // refusal test below.
            Assert.Equal(6.0, Value(sequence, 0x6040, 0));
        }

        [Fact]
        public void AutoTunerWritesTheOptimisationGoalAndComputesTheGainsByATestMovement()
        {
            Sequence application = this.drives.Connect(TuningApplication);
            // A factor of 0.4 is written as 40 to both 0x500A and 0x500D subindex 178.
            var goal = new AutoTunerStep(application) { ZnFactorPosGain = 0.4 };
            goal.WriteOptimizationGoal();

            Assert.Equal(100.0, Value(application, 0x500A, 175));
            Assert.Equal(40.0, Value(application, 0x500A, 178));
            Assert.Equal(40.0, Value(application, 0x500D, 178));

            Sequence sequence = this.drives.Connect(TestMovement);
            // The filter time of 30 sets the 488 ms floor of the reset time checked below.
            sequence.TFilterDrz = 30;
            var step = new AutoTunerStep(sequence);
            // The texts are set after Activate, so they are the values the movement uses.
            step.Activate();
            step.LoadSideVelocityText = "18000";
            step.LoadSideAccelerationText = "72000";
            step.TravelingDistanceText = "1";
            using (Oscillating(sequence, 1.5, 330))
            {
                RunToEnd(step, () => step.StatusAndProgress.Status == Step.Status.NotRunning, () => step.StartMovement(CancellationToken.None));
            }

            Assert.Equal(ResultValue.Successful, step.Result.Value);
            // Speed gain: raised by 0.25 until it oscillates above 1.5, lowered by three steps, raised by a third of
            // the step until it oscillates again, then one step less, 45 % of it.
            Assert.InRange(Value(sequence, 0x2900, 1), 0.45 * (1.5 - 0.0825), 0.45 * 1.5);
            // Reset time: halved from 1000 ms down to the filter limit 16 · (30 + 0.5) ms.
            Assert.Equal(488.0, Value(sequence, 0x2900, 2));
            // Position gain: raised by 60 from the speed gain six times past 330, then one step less, half of it.
            Assert.InRange(Value(sequence, 0x2980, 0), 0.5 * (330 - 60), 0.5 * (330 + 0.675));
            Assert.Equal(0.0, Value(sequence, 0x2921, 1));
            // The ramp's speed is the velocity set last, 18000 units/s at 360 units a revolution, in rpm.
            Assert.Equal(3000.0, Value(sequence, 0x2921, 3));
        }

        [Fact]
        public void AutoTunerRefusesAnAccelerationOfZero()
        {
            Sequence sequence = this.drives.Connect(TestMovement);
            var step = new AutoTunerStep(sequence);
            step.Activate();
            step.LoadSideAccelerationText = "0";

            // An acceleration of zero ends the run with a refusal instead of a movement.
            RunToEnd(step, () => step.StatusAndProgress.Status == Step.Status.NotRunning, () => step.StartMovement(CancellationToken.None));

            Assert.Equal(PredefinedError.ParameterLimitReached, step.Result.ErrorObject);
        }

        [Fact]
        public void CurrentControllerIsMeasuredThroughTheOscilloscopeFittedAndItsGainComputed()
        {
            Sequence sequence = this.drives.Connect(CurrentLoop);
            var step = new CurrentCtrlStep(sequence) { Option = CurrentCtrlStep.CurrentCtrlOption.RobustAndSilent };
            step.Activate();

            RunToEnd(step, () => step.StatusAndProgress.Status == Step.Status.NotRunning, step.StartOptimization);

            Assert.Equal(ResultValue.Successful, step.Result.Value);
            Assert.True(step.FittingSuccessful);
            Assert.Equal(T1, sequence.FittingResult.T1, 8);
            Assert.Equal(T2, sequence.FittingResult.T2, 8);
            Assert.Equal(Tsi, sequence.FittingResult.Tsi, 8);
            Assert.Equal(CurrentSetpointOffset, Value(sequence, 0x2609, 2));
            Assert.Equal(3.0, Value(sequence, 0x2604, 0));
            // The result counts as successful yet carries InitialGainToLow, as a note alongside
            // the flag that the gain should change.
            Assert.True(step.VpShouldChanged);
            Assert.Equal(PredefinedError.InitialGainToLow, step.Result.ErrorObject);
            Assert.Equal(step.VpOptRes, Value(sequence, 0x2942, 1), 9);
            // T1 is given in seconds and written to the drive in microseconds, compared to two
            // decimals.
            Assert.Equal(T1 * 1e6, Value(sequence, 0x2923, 13), 2);
            // The excitation source is switched back off.
            Assert.Equal(0.0, Value(sequence, 0x2837, 5));
        }

        [Fact]
        public void MechanicsAreMeasuredFittedAsThreeMassesAndBothNotchFiltersSet()
        {
            Sequence sequence = this.drives.Connect(Mechanics);
            // The current-loop fit is set directly, so the mechanics analysis starts from it
            // without running the current controller step first.
            sequence.SmallOscilloscopeShortMfe = true;
            sequence.MaximalOszSamples = 2048;
            sequence.FittingResult.T1 = T1;
            sequence.FittingResult.T2 = T2;
            sequence.FittingResult.Tsi = Tsi;
            var step = new AnalysisOfMechanicsStep(sequence);
            step.Activate();

            RunToEnd(step, () => step.StatusAndProgress.Status == Step.Status.NotRunning, () => step.StartAnalysis(CancellationToken.None));

            Assert.Equal(ResultValue.Successful, step.Result.Value);
            Assert.Equal(MechanicalSystem.ThreeMassSystem, step.MechanicalSystem);
            Assert.Equal(0.05, sequence.FittingResult.Th, 4);
            Assert.Equal(NotchFilter.Adjusted, step.NotchFilterAdjust1);
            Assert.Equal(NotchFilter.Adjusted, step.NotchFilterAdjust2);
            // A precision of 0 compares the frequencies rounded to whole hertz.
            Assert.Equal(120.0, step.NotchFilterFreq1, 0);
            Assert.Equal(600.0, step.NotchFilterFreq2, 0);
            Assert.Equal(120.0, Value(sequence, 0x2944, 1), 0);
            Assert.Equal(600.0, Value(sequence, 0x2944, 4), 0);
            Assert.Equal(TorqueSetPointOffset, Value(sequence, 0x2609, 2));
            // The excitation source and damping are back at their values before the measurement.
            Assert.Equal(0.0, Value(sequence, 0x2837, 5));
            Assert.Equal(10.0, Value(sequence, 0x2837, 2));
        }

        [Fact]
        public void MeasuredDataAreExportedToTheStepsFileAndImportedBackWhileAnotherStepsFileIsRefused()
        {
            Sequence sequence = this.drives.Connect(Export);
            var measured = new CurrentCtrlStep(sequence) { Option = CurrentCtrlStep.CurrentCtrlOption.NoOptimizing };
            RunToEnd(measured, () => measured.StatusAndProgress.Status == Step.Status.NotRunning, measured.StartOptimization);
            // GetTempFileName creates an empty file, which the export overwrites; the finally
            // block deletes it whatever fails.
            string file = Path.GetTempFileName();
            var messages = new List<string>();
            try
            {
                Assert.True(measured.ExportAvailable);
                measured.Export(file);
                double t2 = sequence.FittingResult.T2;
                // T2 is cleared so that the check further down shows that the import restores it.
                sequence.FittingResult.T2 = 0;

                var imported = new CurrentCtrlStep(sequence) { Option = CurrentCtrlStep.CurrentCtrlOption.NoOptimizing };
                imported.Import(file, messages.Add);
                var mechanics = new AnalysisOfMechanicsStep(sequence);
                mechanics.Import(file, messages.Add);

                // The export starts with a three-line header naming the version, the step's kind
                // and the measurement.
                Assert.Equal(new[] { "V07", "CurrentLoop", "HFMFE" }, File.ReadLines(file).Take(3));
                Assert.Equal(ResultValue.Successful, imported.Result.Value);
                Assert.False(imported.ExportAvailable);
                // Curves are compared element by element within 1e-6 through the Close comparer.
                Assert.Equal(measured.FrequencyCurveMeasured[1], imported.FrequencyCurveMeasured[1], new Close(1e-6));
                Assert.Equal(t2, sequence.FittingResult.T2, 9);
                // The only message comes from the mechanics step refusing a current-loop file; the
                // matching import reports nothing.
                Assert.Equal(new[] { "Invalid file!" }, messages);
                // The refused import leaves the mechanics step with no result and no measured
                // curve.
                Assert.Null(mechanics.Result);
                Assert.Null(mechanics.FrequenzverlaufGemessenSumme[0]);

                // An export into a folder that does not exist fails, and says so.
                string unwritable = Path.Combine(file + ".missing", "export.txt");
                // ThrowsAny also accepts subclasses such as DirectoryNotFoundException.
                Assert.ThrowsAny<IOException>(() => measured.Export(unwritable));
                Assert.ThrowsAny<IOException>(() => mechanics.Export(unwritable));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void StepsRefuseToRunTheMotorOfAnEnabledDriveAndToMeasureWithoutTheOscilloscope()
        {
            Sequence enabled = this.drives.Connect(Enabled);
            var speed = new SpeedCtrlInitialStep(enabled);
            RunToEnd(speed, () => speed.StatusAndProgress.Status == Step.Status.NotRunning, () => speed.StartIterativeAdaption(CancellationToken.None));
            var current = new CurrentCtrlStep(enabled) { Option = CurrentCtrlStep.CurrentCtrlOption.NoOptimizing };
            RunToEnd(current, () => current.StatusAndProgress.Status == Step.Status.NotRunning, current.StartOptimization);
            Sequence busy = this.drives.Connect(ScopeBusy);
            var recording = new CurrentCtrlStep(busy) { Option = CurrentCtrlStep.CurrentCtrlOption.NoOptimizing };
            RunToEnd(recording, () => recording.StatusAndProgress.Status == Step.Status.NotRunning, recording.StartOptimization);

            Assert.Equal(PredefinedError.DeviceNotInRightState, speed.Result.ErrorObject);
            // Refusing to run leaves the enabled drive's controlword and 0x6048 at the values it
            // had.
            Assert.Equal(6.0, Value(enabled, 0x6040, 0));
            Assert.Equal(3000.0, Value(enabled, 0x6048, 1));
            // The drive has no symbol list for its oscilloscope.
            Assert.Equal(PredefinedError.UnknownVariable, current.Result.ErrorObject);
            Assert.Equal(PredefinedError.OscilloscopeInUse, recording.Result.ErrorObject);
            Assert.Equal(ResultValue.Failed, recording.Result.Value);
            // On a successful run this offset is written, as the current controller test shows;
            // here it stays 0 because nothing was recorded.
            Assert.Equal(0.0, Value(busy, 0x2609, 2));
        }

        [Fact]
        public void DriveFaultOfTheStatuswordIsOfferedForResetAndResetThroughTheControlword()
        {
            Sequence sequence = this.drives.Connect(Fault);
            var step = new AutoTunerStep(sequence);
            // The fault is seen some time after the step is built, so this polls up to 50 times at
            // 100 ms, about five seconds, before failing.
            for (var wait = 0; wait < 50 && !step.ResetFaultAvailable; wait++)
            {
                Thread.Sleep(100);
            }

            Assert.True(step.ResetFaultAvailable);
            step.ResetFault();

            // 0x80 sets bit 7 of the controlword alone, the fault reset bit of CiA 402.
            Assert.Equal(0x80, Value(sequence, 0x6040, 0));
        }

        /// <summary>
        /// Compares doubles within a fixed tolerance, for use where an assertion takes an equality
        /// comparer.
        /// </summary>
        private sealed class Close : IEqualityComparer<double>
        {
            private readonly double tolerance;

            public Close(double tolerance)
            {
                this.tolerance = tolerance;
            }

            public bool Equals(double x, double y) => Math.Abs(x - y) <= this.tolerance;

            /// <summary>
            /// A constant hash keeps any two values in one bucket, so hashing never separates
            /// values that Equals would call close.
            /// </summary>
            public int GetHashCode(double value) => 0;
        }
    }
}
