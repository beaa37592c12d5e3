/*
 * Tunes the speed controller's proportional gain, either by running the drive and raising the gain
 * step by step until a stability warning appears, or by writing fixed controller parameters and
 * reading back the gain already set. The public start methods run the work on a thread-pool task.
 * Each StateAndProgress report goes through Progress<T> into StatusAndProgress, which raises
 * PropertyChanged, and the navigation and close properties read that status together with Result.
 * The iterative run first saves the ramps, torque limits and operation mode into fields, overrides
 * them, calls DetermineVp and then writes the saved values back. DetermineVp saves and restores
 * its own setpoints and, on failure, the original gain. The chosen gain ends up in
 * Sequence.DrzVpDetermination.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.Parameter.Contracts;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Logging.Contracts;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CommissioningSequence.Steps
{
    /// <summary>
    /// A step to initial the speed control by determining the proportional gain VP or setting it to a specific value.
    /// </summary>
    public class SpeedCtrlInitialStep : Step
    {
        #region Structures

        /// <summary>
        /// Methods to set the proportional gain.
        /// </summary>
        public enum InitializationMethod
        {
            /// <summary>
            /// Drives the device and raises the gain in a loop (StartIterativeAdaption and
            /// DetermineVp); forward navigation needs a Successful result.
            /// </summary>
            AdaptIteratively,
            /// <summary>
            /// Writes only the fixed controller parameters and reads the current gain; forward
            /// navigation is always allowed and marks the step successful.
            /// </summary>
            ManualSetting
          
        }

        /// <summary>
        /// Immutable status paired with a percentage, reported from the worker task and published
        /// through StatusAndProgress.
        /// </summary>
        public class StateAndProgress
        {
            /// <summary>
            /// Backing value kept separately so the getter can hide it while the status is
            /// NotRunning.
            /// </summary>
            private int percentage;
            public StateAndProgress(Step.Status status)
            {
                this.Status = status;
                this.Percentage = 0;
            }

            /// <summary>
            /// Values above 100 are capped at 100, while negative values are kept as given, such as
            /// the -1 passed by the step constructor.
            /// </summary>
            public StateAndProgress(Step.Status status, int percentage)
            {
                this.Status = status;
                this.Percentage = Math.Min(percentage, 100);
            }

            public Step.Status Status
            {
                get;
            }

            /// <summary>
            /// Reads -1 whenever Status is NotRunning, whatever was stored; for example new
            /// StateAndProgress(NotRunning, 40).Percentage gives -1.
            /// </summary>
            public int Percentage
            {
                get
                {
                    if (Status == Step.Status.NotRunning)
                        return -1;
                    else
                        return this.percentage;
                }
                set
                {
                    this.percentage = value;
                }
            }

            public override string ToString()
            {
                return string.Format("[{0}={1}, {2}={3}]",
                    nameof(Status), Status,
                    nameof(Percentage), Percentage
                    );
            }
        }

        #endregion Structures

        #region Members
        /// <summary>
        /// Set to true once ActivateNewResolverErrorCompensation reports the matter handled. It
        /// stays false only when the device type read fails, so the next Activate tries again.
        /// </summary>
        private bool resolverErrorCompensationAlreadyManaged = false;

        /// <summary>
        /// Filled by GetOriginalValues before the iterative run changes anything, and written back
        /// by RestoreOriginalValues; they stay null until the first read succeeds.
        /// </summary>
        private IParameterValue originalUpperTorqueLimit;
        private IParameterValue originalLowerTorqueLimit;
        private IParameterValue originalMaxTorque;
        private IParameterValue originalMaxCurrent;
        private IParameterValue originalOperationMode;

        /// <summary>
        /// Ramp values saved in the same pass and restored in the same order, ramps first.
        /// </summary>
        private IParameterValue originalAccelerationRampSpeed;
        private IParameterValue originalAccelerationRampTime;
        private IParameterValue originalDecelerationRampSpeed;
        private IParameterValue originalDecelerationRampTime;

        private StateAndProgress statusAndProgress;

        /// <summary>
        /// A new step starts in iterative mode, so forward navigation is blocked until a tuning run
        /// succeeds.
        /// </summary>
        private InitializationMethod method = InitializationMethod.AdaptIteratively;
        #endregion Members

        #region Constructor
        public SpeedCtrlInitialStep(Sequence sequence)
            : base(sequence)
        {
            // The monitor component is initialized only when the sequence has a device.
            if (sequence?.Device != null)
            {
                this.parameterMonitorComponent.Initialize(sequence.Device);
            }

            // Starting with a NotRunning status object means the navigation properties have a
            // status to read before any run; Percentage reads -1 here.
            this.StatusAndProgress = new StateAndProgress(Status.NotRunning, -1);
        }
        #endregion Constructor

        #region Base
        public override void Activate()
        {
            base.Activate();

            // The resolver compensation is handled at most once per step instance after it
            // succeeds, not on every activation.
            if (resolverErrorCompensationAlreadyManaged == false)
            {
                resolverErrorCompensationAlreadyManaged = ActivateNewResolverErrorCompensation();
            }
        }

        /// <summary>
        /// The manual path never sets a successful result itself; leaving forward with
        /// ManualSetting does it here. Other cases keep the current Result.
        /// </summary>
        internal override void RefreshResultWhenLeaving(Sequence.Navigation navigation)
        {
            if (Sequence.Navigation.NavigateForward == navigation && InitializationMethod.ManualSetting == this.Method)
            {
                this.Result = new StepResult(ResultValue.Successful);
            }
        }
        #endregion Base

        #region Actions
        public void StartHiddenParametrizationForManualSetting()
        {
            // Progress<T> posts each report to the synchronization context captured at this point,
            // if there is one, so StatusAndProgress and its PropertyChanged event are raised there
            // and not on the worker thread.
            IProgress<StateAndProgress> progress = new Progress<StateAndProgress>(reportedStatusAndProgress => this.StatusAndProgress = reportedStatusAndProgress);
            // Fire-and-forget: the task is not awaited, and the worker catches its own exceptions
            // and stores the outcome in Result.
            Task.Run(() => StartHiddenParametrizationForManualSetting(progress));
        }

       public void StartIterativeAdaption(CancellationToken cancellationToken)
        {
            IProgress<StateAndProgress> progress = new Progress<StateAndProgress>(reportedStatusAndProgress => this.StatusAndProgress = reportedStatusAndProgress);
            // The token is also passed to Task.Run, so if it is already canceled before the task
            // starts, the worker never runs: no NotRunning report is made and Result is left as it
            // was.
            Task.Run(() => StartIterativeAdaption(progress, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Steps run in this order: save the original values, override the limits, ramps and
        /// controller parameters, tune, then restore. Every exit reports NotRunning in the finally
        /// block, which enables navigation and close again.
        /// </summary>
        private void StartIterativeAdaption(IProgress<StateAndProgress> progress, CancellationToken cancellationToken)
        {
            try
            {
                // Clears any earlier outcome so NavigateForwardEnabled stays false while this run
                // is in progress.
                this.Result = new StepResult(ResultValue.NotInitialized);
                progress?.Report(new StateAndProgress(Status.Running));

                // Read before anything is written, because this saved value is what gets written
                // back to the same parameter on both exit paths below.
                IResult<IParameterResult> torqueReferenceResult = Read(IndexId2824Sub0); // To check if torque controller is inhibited.
                IResult<bool> originalAcquisitionResult = GetOriginalValues();

                // Fails before any write has happened, so there is nothing to undo on this path.
                if (torqueReferenceResult.HasError || originalAcquisitionResult.HasError)
                {
                    this.Result = new StepResult(ResultValue.Failed, PredefinedError.CommunicationFault);
                    return;
                }

                // The write results here are ignored; the saved operation mode is restored later
                // by RestoreOriginalValues.
                Write(IndexId2824Sub0, 0);                              // Deactivation of torque limits to be able to identify torque overload errors
                Write(IndexId6060Sub0, 2);                              // Setting of speed control operation mode

                progress?.Report(new StateAndProgress(Status.Running, 0));

                // Both writes are attempted before either result is checked, so the controller
                // parameters are changed even when the ramp or limit write failed.
                IResult<bool> rampsAndLimitsResult = WriteRampsAndLimits();
                IResult<bool> tnTvDrzResult = SetTnTvDrz();        // Change of Tn, Tv and DRZ parameters

                if (rampsAndLimitsResult.HasError || tnTvDrzResult.HasError)
                {
                    // Undoes the ramp, limit and mode changes. Its own result is ignored here
                    // because the step fails anyway.
                    RestoreOriginalValues();
                    Write(torqueReferenceResult.ResultObject.ParameterValue); // Restores the original settings of torque limits or activates them
                    this.Result = new StepResult(ResultValue.Failed, PredefinedError.CommunicationFault);
                    return;
                }

                // DetermineVp restores its own setpoints and, on failure, the gain and controller
                // parameters; this method only maps its error into Result.
                IResult dertermineVpResult = DetermineVp(progress, cancellationToken);    // Main algorithm for taning vp
                if (dertermineVpResult.HasError)
                    this.Result = new StepResult(ResultValue.Failed, dertermineVpResult.ErrorObject);
                else
                    this.Result = new StepResult(ResultValue.Successful);

                // Reports 100 before cleanup; the finally block then switches Percentage to -1
                // through the NotRunning status.
                progress?.Report(new StateAndProgress(Status.Running, 100));

                // Runs after success or failure of the tuning. A restore error overrides a
                // successful tuning result with CommunicationFault.
                IResult<bool> restoreResult = RestoreOriginalValues();
                Write(torqueReferenceResult.ResultObject.ParameterValue); // Restores the original settings of torque limits or activates them
                if (restoreResult.HasError)
                {
                    this.Result = new StepResult(ResultValue.Failed, PredefinedError.CommunicationFault);
                    return;
                }

                Thread.Sleep(500);
                return;
            }
            catch (OperationCanceledException)
            {
                // Maps a cancellation exception raised during the run to CanceledByUser;
                // DetermineVp itself signals cancellation through its returned error, not through
                // this exception.
                this.Result = new StepResult(ResultValue.Failed, PredefinedError.CanceledByUser);
                return;
            }
            catch
            {
                // Any other exception becomes InternalFault; the original values are not written
                // back on this path.
                this.Result = new StepResult(ResultValue.Failed, PredefinedError.InternalFault);
                return;
            }
            finally
            {
                progress?.Report(new StateAndProgress(Status.NotRunning));
            }
        }

        /// <summary>
        /// Unlike the iterative run, this path never reports Running, so the back and close buttons
        /// stay enabled while it works. On success it leaves Result unchanged.
        /// </summary>
        private void StartHiddenParametrizationForManualSetting(IProgress<StateAndProgress> progress)
        {
            try
            {
                // Change of TN, TV, DRZ and resonant frequency parameters
                IResult tnTvDrzResult = SetTnTvDrz();

                if (tnTvDrzResult.HasError)
                {
                    this.Result = new StepResult(ResultValue.Failed, PredefinedError.CommunicationFault); 
                    return;
                }
                // Read after the parameters above are written, so the value stored is the gain
                // currently on the device.
                IResult<IParameterResult> drzVp = Read(IndexId2900Sub1);             // Original proportional gain
                if (drzVp.HasError)
                {
                    this.Result = new StepResult(ResultValue.Failed, PredefinedError.CommunicationFault);
                    return;
                }
                
                this.Sequence.DrzVpDetermination = Convert.ToDouble(drzVp.ResultObject.ParameterValue.Value);
                Thread.Sleep(500);
                return;
            }
            catch
            {
                this.Result = new StepResult(ResultValue.Failed, PredefinedError.InternalFault);
                return;
            }
            finally
            {
                progress?.Report(new StateAndProgress(Status.NotRunning));
            }
        }

        /// <summary>
        /// Saves the setpoints, forces test setpoints, enables the inverter and raises the gain
        /// until the stability indicator warns often enough. It writes a quarter of the last gain
        /// on success, or the saved gain and controller parameters on failure, and always restores
        /// the first four saved values.
        /// </summary>
        private IResult DetermineVp(IProgress<StateAndProgress> progress, CancellationToken cancellationToken)
        {
            IResult<IParameterResult> readResult1 = Read(IndexId2944Sub3);  // Torque limitation 
            IResult<IParameterResult> readResult2 = Read(IndexId2944Sub6);  // Torque limitation 
            IResult<IParameterResult> readResult3 = Read(IndexId2945Sub0);  // Speed Setpoint
            IResult<IParameterResult> readResult4 = Read(IndexId6042Sub0);  // Velocity setpoint
            IResult<IParameterResult> readResult5 = Read(IndexId2900Sub1);  // Original proportional gain
            IResult<IParameterResult> readResult6 = Read(IndexId2820Sub1);  // Motion direction

            // Returns before any write, so no restore is needed on this path.
            if (readResult1.HasError || readResult2.HasError || readResult3.HasError || readResult4.HasError || readResult5.HasError || readResult6.HasError)
                return new Result(PredefinedError.CommunicationFault);

            // The inverter must already be inhibited; otherwise the device is treated as in use
            // and nothing is written.
            bool inverterIsInhibited = ControllerIsInhibited();

            if (!inverterIsInhibited)
            {
                Log?.Create().Level(LogLevel.Error).Text("Device seems to be in use. Processing will not continue.").Write();
                return new Result(PredefinedError.DeviceNotInRightState);
            }

            double overallFactor;
            double speedSetpoint = Convert.ToDouble(readResult1.ResultObject.ParameterValue.Value);
            double accConst = Convert.ToDouble(readResult2.ResultObject.ParameterValue.Value);

            // Either value picks the scale for the starting gain. For example speedSetpoint 12 and
            // accConst 3 fail the first test but pass the second, giving 0.3; values of 5 or less
            // for both give 1.0.
            if ((speedSetpoint > 20) || (accConst > 20u))
            {
                overallFactor = 0.1;   // influences TST|AdaptBegin
            }
            else
            {
                if ((speedSetpoint > 5) || (accConst > 5u))
                {
                    overallFactor = 0.3;   // influences TST|AdaptBegin
                }
                else
                {
                    overallFactor = 1.0;   // influences TST|AdaptBegin
                }
            }
            Write(IndexId2944Sub3, 0.0);   // setting of 2944/1 (torque limitation)
            Write(IndexId2944Sub6, 0.0);
            Write(IndexId2945Sub0, 400.0); // setting 2945/1 (requested speed)
            Write(IndexId6042Sub0, 0.0);   // setting of 6042/1 (velocity requested)
            // Starting gain = saved gain × overallFactor, for example 0.5 × 0.3 = 0.15.
            double vPact = Convert.ToDouble(readResult5.ResultObject.ParameterValue.Value);
            vPact *= overallFactor;

            // A floor of 0.00001 keeps the gain positive, so the relative step below is never
            // zero.
            if (vPact < 0.00001)
                vPact = 0.00001;
            Write(IndexId2900Sub1, vPact);

            // The step is 10% of the starting gain (0.015 for a start of 0.15) and grows by 5%
            // after each increase.
            double deltaV = 0.1 * vPact;
            // Warning score that rises on bad indicator readings and decays on good ones, capped
            // at 10.
            int worstWarn = 0;
            // Counts down once per gain increase, so at most 200 increases are made; 200 minus
            // this value is the number of increases so far.
            int antiInfLoop = 200;
            // Good readings needed per increase: it counts down from 5 and the increase happens
            // when it drops below 0, that is on the sixth good reading. Warnings do not reset it,
            // so the readings need not be consecutive.
            int consequentSetupsWithOk = 5;
            bool aborted = false;
            bool vPtuneSucceeded = true;
            bool end = false;
            var error = new Result(null);

            bool isLSHA0 = Convert.ToInt32(readResult6.ResultObject.ParameterValue.Value) == 1;

            // The direction flag (saved value equal to 1) is passed through to EnableInverter;
            // DisableInverter after the loop runs on every exit from it.
            EnableInverter(isLSHA0);

            do
            {
                // Each pass waits 200 ms before sampling, so six good readings take at least 1.2 s
                // per gain increase.
                Thread.Sleep(200);

                int stabIndicatorResult = GetStabIndicator();
                // A negative indicator ends the loop as failed and is later reported as
                // CommunicationFault.
                if (stabIndicatorResult >= 0)
                {
                    // Readings 0 and 1 count as good; 2 and above count as warnings.
                    if (stabIndicatorResult < 2)
                    {
                        worstWarn--;
                        if (worstWarn < 0)
                            worstWarn = 0;

                        consequentSetupsWithOk--;
                        if (consequentSetupsWithOk < 0)
                        {
                            consequentSetupsWithOk = 5;
                            // Example: gain 0.15 with step 0.015 becomes 0.165, and the next step
                            // is 0.01575.
                            vPact += deltaV;
                            deltaV *= 1.05;

                            if (Write(IndexId2900Sub1, vPact).HasError) // increase Vp
                            {
                                end = true;
                                vPtuneSucceeded = false;
                            }

                            // A failed write ends the loop, but this pass still counts the
                            // increase and reports progress.
                            antiInfLoop--;   // setup counter for loop
                            if (antiInfLoop == 0)
                            {
                                end = true;
                                vPtuneSucceeded = false;
                            }

                            // Progress follows the number of increases, not elapsed time: 50
                            // increases give (200 − 150) × 100 / 200 = 25%.
                            double percentage = ((double)(200 - antiInfLoop) * 100.0 / (double)200);
                            progress?.Report(new StateAndProgress(Status.Running, Convert.ToInt32(percentage)));
                        }
                    }
                    else
                    {
                        // Reading 2 adds 4 and reading 3 adds 8; from 0, three readings of 2 with
                        // no good reading between them reach 12 and exceed the limit of 10.
                        worstWarn += (stabIndicatorResult - 1) * 4;
                        if (worstWarn > 10)
                        {
                            worstWarn = 10;
                            // steps made so far (but at most 3)
                            int tuningSteps = 200 - antiInfLoop;
                            // If a warning comes within the first three increases, the gain is
                            // treated as too high. Gain and step are cut to 10%, 15% or 20% for 0,
                            // 1 or 2 increases, and the search goes on from there. With three or
                            // more increases, the loop ends with vPtuneSucceeded still true, which
                            // is the only successful exit.
                            if (tuningSteps < 3)
                            {
                                // Example: after 1 increase a gain of 0.165 becomes 0.165 × 0.15 =
                                // 0.02475. The count of increases does not change, so repeated
                                // overflows at the same count apply the same factor again.
                                vPact *= 0.1 + tuningSteps * 0.05;
                                if (Write(IndexId2900Sub1, vPact).HasError) // and decrease vp to 10.0%; 15.0%; 20.0%
                                {
                                    end = true;
                                    vPtuneSucceeded = false;
                                }

                                deltaV *= 0.1 + tuningSteps * 0.05;
                                worstWarn = 0;
                            }
                            else
                            {
                                // loop end because of warning error
                                end = true;
                            }
                        }
                    }
                }
                else
                {
                    // The indicator could not be read, so the loop stops without success.
                    end = true;
                    vPtuneSucceeded = false;
                }

                int warnState = GetWarnState();

                // Checked after every pass, so cancellation or a device warning is seen within
                // about one 200 ms cycle. It overrides a success decided earlier in the same pass.
                if (cancellationToken.IsCancellationRequested || warnState > 0)
                {
                    aborted = true;
                    vPtuneSucceeded = false;
                    end = true;
                }
            }
            while (!end);
                


            DisableInverter();

            if (vPtuneSucceeded)
            {
                // The applied gain is a quarter of the last gain tried; for example, a loop that
                // stopped at 0.4 stores and writes 0.1.
                Write(IndexId2900Sub1, 0.25 * vPact);
                this.Sequence.DrzVpDetermination = 0.25 * vPact;
            }
            else
            {
                // On failure the gain saved before the loop is written back, and the controller
                // parameters are reset from the sequence's restore list.
                vPact = Convert.ToDouble(readResult5.ResultObject.ParameterValue.Value);
                Write(IndexId2900Sub1, vPact);
                RestoreTnTvSpeedCtrl();

                // The cause is picked in this order: the step limit is checked first, so a cancel
                // on the 200th increase still reports InitialGainToLow. The fallback
                // CommunicationFault covers indicator and write failures.
                if (antiInfLoop == 0)
                {
                    Log?.Create().Level(LogLevel.Error).Text("Maximum of tuning steps reached.").Write();
                    error = new Result(PredefinedError.InitialGainToLow);
                }
                else if (aborted)
                {
                    Log?.Create().Level(LogLevel.Error).Text("Canceled by user.").Write();
                    error = new Result(PredefinedError.CanceledByUser);
                }
                else
                {
                    Log?.Create().Level(LogLevel.Error).Text("Access to parameters not possible.").Write();
                    error = new Result(PredefinedError.CommunicationFault);
                }
            }
            // Runs after success or failure; these write results are ignored.
            Write(readResult1.ResultObject.ParameterValue); // Restores initial speed ctrl setting
            Write(readResult2.ResultObject.ParameterValue); // Restores initial speed ctrl setting
            Write(readResult3.ResultObject.ParameterValue);
            Write(readResult4.ResultObject.ParameterValue);

            // On success this is the result created with a null error.
            return error;
        }        

        /// <summary>
        /// Saves nine parameters in a fixed order and stops at the first failed read, so fields
        /// read before the failure keep their new values. Exceptions become a failed result
        /// carrying the message.
        /// </summary>
        private IResult<bool> GetOriginalValues()
        {
            try
            {
                IResult<IParameterResult> parameterRead = Read(IndexId6048Sub1);
                if (parameterRead.HasError)
                    return new Result<bool>(false, parameterRead.ErrorObject);

                this.originalAccelerationRampSpeed = parameterRead.ResultObject.ParameterValue;

                parameterRead = Read(IndexId6048Sub2);
                if (parameterRead.HasError)
                    return new Result<bool>(false, parameterRead.ErrorObject);

                this.originalAccelerationRampTime = parameterRead.ResultObject.ParameterValue;

                parameterRead = Read(IndexId6049Sub1);
                if (parameterRead.HasError)
                    return new Result<bool>(false, parameterRead.ErrorObject);

                this.originalDecelerationRampSpeed = parameterRead.ResultObject.ParameterValue;

                parameterRead = Read(IndexId6049Sub2);
                if (parameterRead.HasError)
                    return new Result<bool>(false, parameterRead.ErrorObject);

                this.originalDecelerationRampTime = parameterRead.ResultObject.ParameterValue;

                IResult<IParameterResult> parameterReadTorqueLimits = Read(IndexId60E0Sub0);
                if (parameterReadTorqueLimits.HasError)
                    return new Result<bool>(false, parameterReadTorqueLimits.ErrorObject);

                this.originalUpperTorqueLimit = parameterReadTorqueLimits.ResultObject.ParameterValue;

                IResult<IParameterResult> parameterReadTorqueLimits1 = Read(IndexId60E1Sub0);
                if (parameterReadTorqueLimits1.HasError)
                    return new Result<bool>(false, parameterReadTorqueLimits1.ErrorObject);

                this.originalLowerTorqueLimit = parameterReadTorqueLimits1.ResultObject.ParameterValue;

                IResult<IParameterResult> parameterReadTorqueLimits2 = Read(IndexId6072Sub0);
                if (parameterReadTorqueLimits2.HasError)
                    return new Result<bool>(false, parameterReadTorqueLimits2.ErrorObject);

                this.originalMaxTorque = parameterReadTorqueLimits2.ResultObject.ParameterValue;

                IResult<IParameterResult> parameterReadTorqueLimits3 = Read(IndexId6073Sub0);
                if (parameterReadTorqueLimits3.HasError)
                    return new Result<bool>(false, parameterReadTorqueLimits3.ErrorObject);

                this.originalMaxCurrent = parameterReadTorqueLimits3.ResultObject.ParameterValue;

                IResult <IParameterResult> parameterReadOperationMode = Read(IndexId6060Sub0);
                if (parameterReadOperationMode.HasError)
                    return new Result<bool>(false, parameterReadOperationMode.ErrorObject);

                this.originalOperationMode = parameterReadOperationMode.ResultObject.ParameterValue;
                return new Result<bool>(true);
            }
            catch (Exception e)
            {
                return new Result<bool>(false, e.Message);
            }
        }

        /// <summary>
        /// Writes the nine saved values in the same order as they were read and stops at the first
        /// failed write, leaving later parameters at their test values. It relies on
        /// GetOriginalValues having succeeded, because each field is written as it stands.
        /// </summary>
        private IResult<bool> RestoreOriginalValues()
        {
            try
            {
                IResult<IParameterResult> parameterResult = Write(this.originalAccelerationRampSpeed);
                if (parameterResult.HasError)
                    return new Result<bool>(false, parameterResult.ErrorObject);

                parameterResult = Write(this.originalAccelerationRampTime);
                if (parameterResult.HasError)
                    return new Result<bool>(false, parameterResult.ErrorObject);

                parameterResult = Write(this.originalDecelerationRampSpeed);
                if (parameterResult.HasError)
                    return new Result<bool>(false, parameterResult.ErrorObject);

                parameterResult = Write(this.originalDecelerationRampTime);
                if (parameterResult.HasError)
                    return new Result<bool>(false, parameterResult.ErrorObject);

                parameterResult = Write(this.originalUpperTorqueLimit);
                if (parameterResult.HasError)
                    return new Result<bool>(false, parameterResult.ErrorObject);

                parameterResult = Write(this.originalLowerTorqueLimit);
                if (parameterResult.HasError)
                    return new Result<bool>(false, parameterResult.ErrorObject);

                parameterResult = Write(this.originalMaxTorque);
                if (parameterResult.HasError)
                    return new Result<bool>(false, parameterResult.ErrorObject);

                parameterResult = Write(this.originalMaxCurrent);
                if (parameterResult.HasError)
                    return new Result<bool>(false, parameterResult.ErrorObject);

                parameterResult = Write(this.originalOperationMode);
                if (parameterResult.HasError)
                    return new Result<bool>(false, parameterResult.ErrorObject);

                return new Result<bool>(true);
            }
            catch (Exception e)
            {
                return new Result<bool>(false, e.Message);
            }
        }
        /// <summary>
        /// Changes the acceleration and deceleration values to the preset constant values.
        /// </summary>
        private IResult<bool> WriteRampsAndLimits()
        {
            try
            {
                // Overrides the same eight ramp and limit parameters that GetOriginalValues saves
                // (operation mode is written separately), stopping at the first failure.
                IResult<IParameterResult> parameterResult = Write(IndexId6048Sub1, 1000);
                if (parameterResult.HasError)
                    return new Result<bool>(false, parameterResult.ErrorObject);

                IResult<IParameterResult> parameterResult1 = Write(IndexId6048Sub2, 1);
                if (parameterResult1.HasError)
                    return new Result<bool>(false, parameterResult1.ErrorObject);

                IResult<IParameterResult> parameterResult2 = Write(IndexId6049Sub1, 1000);
                if (parameterResult2.HasError)
                    return new Result<bool>(false, parameterResult2.ErrorObject);

                IResult<IParameterResult> parameterResult3 = Write(IndexId6049Sub2, 1);
                if (parameterResult3.HasError)
                    return new Result<bool>(false, parameterResult3.ErrorObject);

                IResult<IParameterResult> parameterResult4 = Write(IndexId60E0Sub0, 150);
                if (parameterResult4.HasError)
                    return new Result<bool>(false, parameterResult4.ErrorObject);

                IResult<IParameterResult> parameterResult5 = Write(IndexId60E1Sub0, 150);
                if (parameterResult5.HasError)
                    return new Result<bool>(false, parameterResult5.ErrorObject);

                IResult<IParameterResult> parameterResult6 = Write(IndexId6072Sub0, 150);
                if (parameterResult6.HasError)
                    return new Result<bool>(false, parameterResult6.ErrorObject);

                IResult<IParameterResult> parameterResult7 = Write(IndexId6073Sub0, 150);
                if (parameterResult7.HasError)
                    return new Result<bool>(false, parameterResult7.ErrorObject);

                return new Result<bool>(true);
            }
            catch (Exception e)
            {
                return new Result<bool>(false, e.Message);
            }
        }

        /// <summary>
        /// Writes four fixed controller values and a resonance frequency worked out from the motor
        /// data, stopping at the first failed write; exceptions become a failed result.
        /// </summary>
        private IResult<bool> SetTnTvDrz()
        {
            try
            {
                IResult<IParameterResult> parameterResult = Write(IndexId2900Sub2, 20);
                if (parameterResult.HasError)
                    return new Result<bool>(false, parameterResult.ErrorObject);

                IResult<IParameterResult> parameterResult1 = Write(IndexId2900Sub3, 0);
                if (parameterResult1.HasError)
                    return new Result<bool>(false, parameterResult1.ErrorObject);

                IResult<IParameterResult> parameterResult2 = Write(IndexId2901Sub0, 100);
                if (parameterResult2.HasError)
                    return new Result<bool>(false, parameterResult2.ErrorObject);

                IResult<IParameterResult> parameterResult3 = Write(IndexId2903Sub0, 0);
                if (parameterResult3.HasError)
                    return new Result<bool>(false, parameterResult3.ErrorObject);

                // resoFac = inertia × rated speed × 2π / (60 × rated torque). A rated torque of
                // zero gives infinity, which the clamp below turns into 4.0, or NaN if the
                // numerator is also zero, which fails both comparisons and is written as NaN.
                double resoFac = (this.Sequence.InertiaMotor  * Sequence.RatedSpeed * 2 * Math.PI) / (60.0 * Sequence.RatedTorque);

                double resoFreq;
                // The result is clamped to 0.3–4.0 and linear in between: resoFac 0.1 gives 1.0.
                // The ends meet the line, since 10 × 0.03 = 0.3 and 10 × 0.4 = 4.0.
                if (resoFac <= 0.03)
                    resoFreq = 0.3;
                else if (resoFac >= 0.4)
                    resoFreq = 4.0;
                else
                    resoFreq = 10.0 * resoFac;

                IResult<IParameterResult> parameterResult4 = Write(IndexId2904Sub0, resoFreq);
                if (parameterResult4.HasError)
                    return new Result<bool>(false, parameterResult4.ErrorObject);

                return new Result<bool>(true);
            }
            catch (Exception e)
            {
                return new Result<bool>(false, e.Message);
            }
        }

        /// <summary>
        /// Writes back, from the sequence's restore list, the four parameters that SetTnTvDrz
        /// writes first, stopping at the first failure.
        /// </summary>
        private IResult<bool> RestoreTnTvSpeedCtrl()
        {
            try
            {
                IParameterValue value2900sub2 = this.Sequence.ParameterValuesRestoreList[IndexId2900Sub2];   // TN
                IResult<IParameterResult> parameterResult = Write(value2900sub2);
                if (parameterResult.HasError)
                    return new Result<bool>(false, parameterResult.ErrorObject);

                IParameterValue value2900sub3 = this.Sequence.ParameterValuesRestoreList[IndexId2900Sub3];   // TV
                parameterResult = Write(value2900sub3);
                if (parameterResult.HasError)
                    return new Result<bool>(false, parameterResult.ErrorObject);

                IParameterValue value2901sub0 = this.Sequence.ParameterValuesRestoreList[IndexId2901Sub0];   // DRZ
                parameterResult = Write(value2901sub0);
                if (parameterResult.HasError)
                    return new Result<bool>(false, parameterResult.ErrorObject);

                IParameterValue value2903sub0 = this.Sequence.ParameterValuesRestoreList[IndexId2903Sub0];   // ResoFreqTens
                parameterResult = Write(value2903sub0);
                if (parameterResult.HasError)
                    return new Result<bool>(false, parameterResult.ErrorObject);
                return new Result<bool>(true);
            }
            catch (Exception e)
            {
                return new Result<bool>(false, e.Message);
            }
        }
        #endregion Actions

        #region Properties

        /// <summary>
        /// Returns true when nothing more is needed: the parameter is absent, the device type is
        /// not 2, the compensation is already active, or after writing 1. It returns false only
        /// when the device type cannot be read, which makes Activate retry.
        /// </summary>
        private bool ActivateNewResolverErrorCompensation()
        {
            if (!HasParameter(Step.IndexId2C44Sub11))
                return true;

            var deviceTypeResult = Read(IndexId2DDFSub5);
            if (deviceTypeResult == null || deviceTypeResult.ResultObject?.ParameterValue?.Value == null || deviceTypeResult.HasError)
                return false;

            var type = Convert.ToUInt32(deviceTypeResult.ResultObject.ParameterValue.Value);

            if (type != 2u)
                return true;

            if (this.NewResolverErrorCompensationIsActivated)
                return true;

            // The write result is ignored; the attempt alone marks the matter as handled.
            Write(Step.IndexId2C44Sub11, 1);
            return true;
        }

        /// <summary>
        /// True only when the value recorded in the sequence's restore list already equals the
        /// parsed value "1"; false when the parameter or its restore entry is missing.
        /// </summary>
        private bool NewResolverErrorCompensationIsActivated
        {
            get
            {
                if (!this.Sequence.ParameterValuesRestoreList.ContainsKey(Step.IndexId2C44Sub11) || !HasParameter(Step.IndexId2C44Sub11))
                    return false;

                var originalInactiveValue = this.Sequence.ParameterValuesRestoreList[Step.IndexId2C44Sub11];

                IParameterManager manager = this.Sequence.IndexParameterManager;
                // The text "1" is parsed against the parameter's own definition, so the comparison
                // uses the parameter's value type.
                var activateNewResolverErrorCompensationValue = manager.Parse(GetParameter(Step.IndexId2C44Sub11), "1");

                return activateNewResolverErrorCompensationValue.Value.Compare(originalInactiveValue) == 0;
            }
        }

        /// <summary>
        /// StatusAndProgress of the determination of initial speed controller parameters (e.g.Vp_min).
        /// </summary>
        public StateAndProgress StatusAndProgress
        {
            get
            {
                return this.statusAndProgress;
            }
            set
            {
                // Reference comparison: every report is a new object, so each one raises
                // PropertyChanged even when its content matches the previous one.
                if (ReferenceEquals(this.statusAndProgress, value) == false)
                {
                    this.statusAndProgress = value;
                    OnPropertyChanged(nameof(StatusAndProgress));
                }
            }
        }

        /// <summary>
        /// Method to initialize the speed control.
        /// </summary>
        public InitializationMethod Method
        {
            get => this.method;
            set
            {
                if (this.method == value)
                    return;

                // Changing the method discards the previous result, so a success from the other
                // method cannot enable forward navigation.
                this.method = value;

                this.Result = new StepResult(ResultValue.NotInitialized);

                OnPropertyChanged(nameof(Method));
            }
        }
        #endregion Properties

        #region PageControlView

        /// <summary>
        /// Pave Control View Condition.
        /// </summary>
        public override bool NavigateBackwardEnabled
        {
            get
            {
                // Blocked only while a reported status is not NotRunning, which in practice means
                // only during the iterative run.
                return StatusAndProgress.Status == Status.NotRunning;
            }
        }

        /// <summary>
        /// Pave Control View Condition.
        /// </summary>
        public override bool NavigateForwardEnabled
        {
            get
            {
                // In iterative mode forward navigation needs a finished run with a Successful
                // result; in manual mode it is allowed at any time, even while the hidden
                // parametrization is still running.
                return (InitializationMethod.AdaptIteratively == this.Method && StatusAndProgress.Status == Status.NotRunning && Result != null && Result.Value == ResultValue.Successful) ||
                    InitializationMethod.ManualSetting == this.Method;
            }
        }

        /// <summary>
        /// Pave Control View Condition.
        /// </summary>
        public override bool CloseEnabled
        {
            get
            {
                // Same rule as backward navigation: the step cannot be closed while the iterative
                // run reports Running.
                return StatusAndProgress.Status == Status.NotRunning;
            }
        }
        #endregion PageControlView
    }
}
