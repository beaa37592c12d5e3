using System;
using System.Threading;
using System.Threading.Tasks;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using static Lanrovel.Engineering.CultureSettings;

namespace CommissioningSequence.Steps
{
    public class AutoTunerStep : Step
    {
        /// <summary>
        /// Test wurde abgebrochen?
        /// </summary>
        private bool test_abgebrochen = false;

        #region Category.Automatik
        /// <summary>
        /// Maximalstrom
        /// </summary>
        private double maxStrom = 0;
        /// <summary>
        /// Maximalmoment
        /// </summary>
        private double maxMoment = 0;
        /// <summary>
        /// Obere Momenten-Grenze
        /// </summary>
        private double obereGrenze = 0;
        /// <summary>
        /// Untere Momenten-Grenze
        /// </summary>
        private double untereGrenze = 0;
        /// <summary>
        /// Positionsadaptionsfenster
        /// </summary>
        private double posAdaptVal = 0;
        /// <summary>
        /// Drehzahladaptionsfenster
        /// </summary>
        private double drzAdaptVal = 0;
        /// <summary>
        /// Hilfsvariable auf Bewegung auf der Lastseite / Motorumdrehung
        /// </summary>
        private double unitsPerMotorRevolutionOld = 0;
        /// <summary>
        /// Beschleunigung auf der Lastseite [LoadSideAcceleration] (hier zunächst als Text)
        /// </summary>
        private string loadSideAccelerationText;
        /// <summary>
        /// Geschwindigkeit auf der Lastseite [LoadSideVelocity] (hier zunächst als Text)
        /// </summary>
        private string loadSideVelocityText;
        /// <summary>
        /// Verfahrweg auf der Lastseite [TravelingDistance] (hier zunächst als Text)
        /// </summary>
        private string travelingDistanceText;
        /// <summary>
        /// Bewegungszustand und Fortschritt [StatusAndProgress]
        /// </summary>
        private StateAndProgress statusAndProgress = null;
        /// <summary>
        /// Antriebsfehler aktiv?
        /// </summary>
        private bool driveFault = false;
        #endregion

        #region Category.Values
        /// <summary>
        /// Faktor Gain
        /// </summary>
        public double ZnFactorVelGain = 1.00;
        /// <summary>
        /// Faktor Time
        /// </summary>
        public double ZnFactorVelTime = 1.00;
        /// <summary>
        /// Faktor Gain
        /// </summary>
        public double ZnFactorPosGain = 0.50;
        /// <summary>
        /// Faktor Gain
        /// </summary>
        public double ZnFactorExtPosGain = 0.50;    
        #endregion

        #region (Public) Automation Properties

        #region LoadSideAcceleration
        /// <summary>
        /// Gets the initial acceleration on load side as double
        /// </summary>
        public double InitialLoadSideAcceleration
        {
            // Default acceleration is 1 % of the high limit. With 360 units/rev and a rated speed
            // of 3000, this gives 360 * 4 * 3000 * 0.01 / 60 = 720 units/s², against a limit of
            // 72000.
            get { return (Sequence.UnitsPerMotorRevolution * 1.0 * 4.0 * Sequence.RatedSpeed * 0.01) / 60.0; }
        }

        /// <summary>
        /// Gets the low limit of acceleration on load side as double
        /// </summary>
        public double LowLimitOfLoadSideAcceleration
        {
            get { return 0.0; }
        }

        /// <summary>
        /// Gets the high limit of acceleration on load side as double
        /// </summary>
        public double HighLimitOfLoadSideAcceleration
        {
            // The upper bound is rated speed reached in a quarter of a second: 360 * 4 * 3000 / 60
            // = 72000 units/s² for the same example.
            get { return (Sequence.UnitsPerMotorRevolution * 1.0 * 4.0 * Sequence.RatedSpeed) / 60.0; }
        }

        /// <summary>
        /// Gets or sets the acceleration on load side as text
        /// </summary>
        /// <seealso cref="InitialLoadSideAcceleration"/>
        /// <seealso cref="LowLimitOfLoadSideAcceleration"/>
        /// <seealso cref="HighLimitOfLoadSideAcceleration"/>
        public string LoadSideAccelerationText
        {
            get { return loadSideAccelerationText; }
            set
            {
                // Input that is not a number leaves both the text and the double unchanged.
                // PropertyChanged is still raised, so the UI shows the last valid text again.
                try
                {
                    //
                    // Convert value
                    double mathedValue = Convert.ToDouble(value);

                    //
                    // Round to 4 decimal places (10000) and round up or round down
                    // e.g.: 2.0 => round to 2.0000
                    //       2.00009 => round to 2.0000
                    //       2.00006 => round to 2.0001
                    mathedValue = Math.Round(mathedValue, 4);

                    //
                    // Set dependent on limits
                    if (mathedValue < LowLimitOfLoadSideAcceleration)
                    {
                        mathedValue = LowLimitOfLoadSideAcceleration;
                    }
                    else if (mathedValue > HighLimitOfLoadSideAcceleration)
                    {
                        mathedValue = HighLimitOfLoadSideAcceleration;
                    }

                    //
                    // Set the text value using Regional Settings format specifier
                    loadSideAccelerationText = mathedValue.ToString(RegionalSettings);

                    //
                    // Set the double value
                    LoadSideAcceleration = mathedValue;
                }
                catch (Exception) {}
                finally
                {
                    // Should always be executed (finally not _must_)
                    //
                    // Just tell UI the property 'LoadSideAccelerationText' (string) value has changed
                    OnPropertyChanged(nameof(LoadSideAccelerationText));
                }
            }
        }

        /// <summary>
        /// Gets or sets the acceleration on load side as double
        /// </summary>
        /// <seealso cref="InitialLoadSideAcceleration"/>
        /// <seealso cref="LowLimitOfLoadSideAcceleration"/>
        /// <seealso cref="HighLimitOfLoadSideAcceleration"/>
        public double LoadSideAcceleration { get; private set; }
        #endregion

        #region LoadSideVelocity
        /// <summary>
        /// Gets the initial velocity on load side as double
        /// </summary>
        public double InitialLoadSideVelocity
        {
            // Default velocity is 1 % of rated speed on the load side, e.g. 360 * 3000 * 0.01 / 60
            // = 180 units/s.
            get { return ( Sequence.UnitsPerMotorRevolution * Sequence.RatedSpeed * 0.01 * 1.0) / 60.0; }
        }

        /// <summary>
        /// Gets the low limit of velocity on load side as double
        /// </summary>
        public double LowLimitOfLoadSideVelocity
        {
            // Velocity may be negative down to minus rated speed, e.g. -18000 units/s. The sign
            // sets the direction of the movement.
            get { return ( -Sequence.UnitsPerMotorRevolution * Sequence.RatedSpeed) / 60.0; }
        }

        /// <summary>
        /// Gets the high limit of velocity on load side as double
        /// </summary>
        public double HighLimitOfLoadSideVelocity
        {
            get { return ( Sequence.UnitsPerMotorRevolution * Sequence.RatedSpeed) / 60.0; }
        }

        /// <summary>
        /// Gets or sets the velocity on load side as text
        /// </summary>
        /// <seealso cref="InitialLoadSideVelocity"/>
        /// <seealso cref="LowLimitOfLoadSideVelocity"/>
        /// <seealso cref="HighLimitOfLoadSideVelocity"/>
        public string LoadSideVelocityText
        {
            get { return loadSideVelocityText; }
            set
            {
                // Same rules as LoadSideAccelerationText: invalid input keeps the old value, and
                // the result is rounded to 4 decimals and then clamped.
                try
                {
                    //
                    // Convert value
                    double mathedValue = Convert.ToDouble(value);

                    //
                    // Round to 4 decimal places (10000) and round up or round down
                    // e.g.: 2.0 => round to 2.0000
                    //       2.00009 => round to 2.0000
                    //       2.00006 => round to 2.0001
                    mathedValue = Math.Round(mathedValue, 4);

                    //
                    // Set dependent on limits
                    if (mathedValue < LowLimitOfLoadSideVelocity)
                    {
                        // Values below minus rated speed are clamped, not rejected.
                        mathedValue = LowLimitOfLoadSideVelocity;
                    }
                    else if (mathedValue > HighLimitOfLoadSideVelocity)
                    {
                        mathedValue = HighLimitOfLoadSideVelocity;
                    }

                    //
                    // Set the text value using Regional Settings format specifier
                    loadSideVelocityText = mathedValue.ToString(RegionalSettings);

                    //
                    // Set the double value
                    LoadSideVelocity = mathedValue;
                }
                catch (Exception) {}
                finally
                {
                    // Should always be executed (finally not _must_)
                    //
                    // Just tell UI the property 'LoadSideVelocityText' (string) value has changed
                    OnPropertyChanged(nameof(LoadSideVelocityText));
                    OnPropertyChanged(nameof(MotorSpeedText));
                }
            }
        }

        /// <summary>
        /// Gets or sets the velocity on load side as double
        /// </summary>
        /// <seealso cref="InitialLoadSideVelocity"/>
        /// <seealso cref="LowLimitOfLoadSideVelocity"/>
        /// <seealso cref="HighLimitOfLoadSideVelocity"/>
        public double LoadSideVelocity { get; private set; }
        #endregion

        #region TravelingDistance
        /// <summary>
        /// Gets the initial distance on load side in mm as double
        /// </summary>
        /// <remarks>
        /// The figure may be none interger.
        /// Not "TravelingDistance", because for motor side TravelingDistance_+++ mm is not helpfull.
        /// </remarks>
        public double InitialTravelingDistance_mm
        {
            // Half a motor revolution on the load side, e.g. 180 for 360 units/rev.
            get { return 0.5 * Sequence.UnitsPerMotorRevolution; }
        }

        /// <summary>
        /// Gets the low limit of distance in mm on load side as double
        /// </summary>
        /// <remarks>
        /// The figure may be none interger.
        /// Not "TravelingDistance", because for motor side TravelingDistance_+++ mm is not helpfull.
        /// </remarks>
        public double LowLimitOfTravelingDistance_mm
        {
            get { return 0.5; }
        }

        /// <summary>
        /// Gets the high limit of distance in mm on load side as double
        /// </summary>
        /// <remarks>
        /// The figure may be none interger.
        /// Not "TravelingDistance", because for motor side TravelingDistance_+++ mm is not helpfull.
        /// </remarks>
        public double HighLimitOfTravelingDistance_mm
        {
            get { return 10000; }
        }

        /// <summary>
        /// Gets the initial distance on load side in degree as double
        /// </summary>
        /// <remarks>
        /// The figure may be none interger.
        /// Not "TravelingDistance", because for motor side TravelingDistance_+++ degree is not helpfull.
        /// </remarks>
        public double InitialTravelingDistance_Grad
        {
            get { return 0.5 * Sequence.UnitsPerMotorRevolution; }
        }

        /// <summary>
        /// Gets the low limit of distance in degree on load side as double
        /// </summary>
        /// <remarks>
        /// The figure may be none interger.
        /// Not "TravelingDistance", because for motor side TravelingDistance_+++ degree is not helpfull.
        /// </remarks>
        public double LowLimitOfTravelingDistance_Grad
        {
            get { return 0.5; }
        }

        /// <summary>
        /// Gets the high limit of distance in degree on load side as double
        /// </summary>
        /// <remarks>
        /// The figure may be none interger.
        /// Not "TravelingDistance", because for motor side TravelingDistance_+++ degree is not helpfull.
        /// </remarks>
        public double HighLimitOfTravelingDistance_Grad
        {
            // 3,600,000 degrees is 10,000 full turns.
            get { return 360000.0 * 10.0; }
        }
        /// <summary>
        /// Gets or sets the distance on load side as text
        /// </summary>
        /// <seealso cref="InitialTravelingDistance_mm"/>
        /// <seealso cref="LowLimitOfTravelingDistance_mm"/>
        /// <seealso cref="HighLimitOfTravelingDistance_mm"/>
        /// <seealso cref="InitialTravelingDistance_Grad"/>
        /// <seealso cref="LowLimitOfTravelingDistance_Grad"/>
        /// <seealso cref="HighLimitOfTravelingDistance_Grad"/>
        public string TravelingDistanceText
        {
            get { return travelingDistanceText; }
            set
            {
                // Same rules as the other text setters. The limits depend on Sequence.Unit, so the
                // same number can be clamped differently in mm and in Grad.
                try
                {
                    //
                    // Convert value
                    double mathedValue = Convert.ToDouble(value);

                    //
                    // Round to 4 decimal places (10000) and round up or round down
                    // e.g.: 2.0 => round to 2.0000
                    //       2.00009 => round to 2.0000
                    //       2.00006 => round to 2.0001
                    mathedValue = Math.Round(mathedValue, 4);

                    //
                    // Limits
                    double lowLimit = LowLimitOfTravelingDistance_mm;
                    // initialValue is not used in the setter. Only the limits depend on the unit.
                    double highLimit = HighLimitOfTravelingDistance_mm;
                    double initialValue = InitialTravelingDistance_mm;
                    // Grad allows 0.5 up to 3,600,000, while mm allows 0.5 up to 10000.
                    if (Sequence.Unit == KinematicStep.Unit.Grad)
                    {
                        lowLimit = LowLimitOfTravelingDistance_Grad;
                        highLimit = HighLimitOfTravelingDistance_Grad;
                        initialValue = InitialTravelingDistance_Grad;
                    }

                    //
                    // Set dependent on limits
                    if (mathedValue < lowLimit)
                    {
                        mathedValue = lowLimit;
                    }
                    else if (mathedValue > highLimit)
                    {
                        mathedValue = highLimit;
                    }

                    //
                    // Set the text value using Regional Settings format specifier
                    travelingDistanceText = mathedValue.ToString(RegionalSettings);

                    //
                    // Set the double value
                    TravelingDistance = mathedValue;
                }
                catch (Exception) {}
                finally
                {
                    // Should always be executed (finally not _must_)
                    //
                    // Just tell UI the property 'TravelingDistanceText' (string) value has changed
                    OnPropertyChanged(nameof(TravelingDistanceText));
                }
            }
        }

        /// <summary>
        /// Gets or sets the distance on load side as double
        /// </summary>
        /// <seealso cref="InitialTravelingDistance_mm"/>
        /// <seealso cref="LowLimitOfTravelingDistance_mm"/>
        /// <seealso cref="HighLimitOfTravelingDistance_mm"/>
        /// <seealso cref="InitialTravelingDistance_Grad"/>
        /// <seealso cref="LowLimitOfTravelingDistance_Grad"/>
        /// <seealso cref="HighLimitOfTravelingDistance_Grad"/>
        public double TravelingDistance { get; private set; }
        #endregion

        #region MotorSpeed
        /// <summary>
        /// Velocity of the motor
        /// </summary>
        public string MotorSpeedText
        {
            get
            {
                string text = string.Empty;
                try
                {
                    // Converts load-side units/s to motor rpm. For example, GearboxMount 1,
                    // LoadSideVelocity 180 and 360 units/rev give 180 / 360 * 60 = 30 rpm. The
                    // getter also stores the result in MotorSpeed, which the test movement reads,
                    // so MotorSpeed only changes once this text has been read.
                    double velo = Sequence.GearboxMount * LoadSideVelocity / Sequence.UnitsPerMotorRevolution * 60;
                    velo = Math.Round(velo);
                    text = velo.ToString(RegionalSettings);
                    // MotorSpeed is set only as a side effect of reading MotorSpeedText. If the
                    // getter throws, the previous value stays.
                    MotorSpeed = velo;
                }
                catch (Exception) { }

                return text;
            }
        }

        /// <summary>
        /// Velocity of the motor
        /// </summary>
        public double MotorSpeed { get; private set; }
        #endregion

        #region StatusAndProgress
        /// <summary>
        /// State and process of movement
        /// </summary>
        public StateAndProgress StatusAndProgress
        {
            get { return statusAndProgress; }
            set
            {
                if (statusAndProgress == value)
                {
                    return;
                }
                statusAndProgress = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Class that hold information about state and progress
        /// </summary>
        public class StateAndProgress
        {
            public StateAndProgress(Status status, int progress)
            {
                Status = status;
                Progress = progress;
            }

            /// <summary>
            /// State of step: not running / running
            /// </summary>
            public Status Status { get; }
            /// <summary>
            /// Progress of optimization in percent
            /// </summary>
            public int Progress { get; }
        }
        #endregion

        #region ResetFaultAvailable
        /// <summary>
        /// DriveFault
        /// </summary>
        public bool DriveFault
        {
            get { return driveFault; }
            set
            {
                // if the new value is the same as the current value, we don't need to do anything
                if (driveFault == value)
                {
                    return;
                }

                driveFault = value;
                OnPropertyChanged();
            }
        }
        #endregion
        #endregion

        #region Constructor
        public AutoTunerStep(Sequence sequence) : base(sequence)
        {
            // Registration happens before the monitor is initialised, so that statusword
            // notifications reach ParameterResultNotificationHandler as soon as monitoring starts.
            RegisterParameterResultNotificationHandler(IndexId6041Sub0, ParameterResultNotificationHandler);

            // Without a device no monitoring is set up, and DriveFault stays false.
            if (sequence?.Device != null)
            {
                parameterMonitorComponent.Initialize(sequence.Device);
            }

            // Init state and progress
            StatusAndProgress = new StateAndProgress(Status.NotRunning, 0);
        }
        #endregion

        #region (Public) methods
        /// <summary>
        /// Activates this instance.
        /// </summary>
        public override void Activate()
        {
            // Call base implementation.
            base.Activate();

            #region LoadSideAcceleration
            // The three values are reset to their defaults when they are empty or when
            // UnitsPerMotorRevolution changed since the last activation. The values from the last
            // visit are kept only while the scaling is unchanged.
            if (string.IsNullOrEmpty(LoadSideAccelerationText) | (Sequence.UnitsPerMotorRevolution != unitsPerMotorRevolutionOld))
            {
                LoadSideAccelerationText = InitialLoadSideAcceleration.ToString(RegionalSettings);
            }
            else if (LoadSideAcceleration < LowLimitOfLoadSideAcceleration | LoadSideAcceleration > HighLimitOfLoadSideAcceleration)
            {
                LoadSideAccelerationText = InitialLoadSideAcceleration.ToString(RegionalSettings);
            }
            #endregion

            #region LoadSideVelocity
            if (string.IsNullOrEmpty(LoadSideVelocityText) | (Sequence.UnitsPerMotorRevolution != unitsPerMotorRevolutionOld))
            {
                LoadSideVelocityText = InitialLoadSideVelocity.ToString(RegionalSettings);
            }
            else if (LoadSideVelocity < LowLimitOfLoadSideVelocity | LoadSideVelocity > HighLimitOfLoadSideVelocity)
            {
                LoadSideVelocityText = InitialLoadSideVelocity.ToString(RegionalSettings);
            }
            #endregion

            #region TravelingDistance
            // These limits follow Sequence.Unit, the same as in the TravelingDistanceText setter.
            double lowLimit = LowLimitOfTravelingDistance_mm;
            double highLimit = HighLimitOfTravelingDistance_mm;
            double initialValue = InitialTravelingDistance_mm;
            if (Sequence.Unit == KinematicStep.Unit.Grad)
            {
                lowLimit = LowLimitOfTravelingDistance_Grad;
                highLimit = HighLimitOfTravelingDistance_Grad;
                initialValue = InitialTravelingDistance_Grad;
            }


            if (string.IsNullOrEmpty(TravelingDistanceText) | (Sequence.UnitsPerMotorRevolution != unitsPerMotorRevolutionOld))
            {
                TravelingDistanceText = initialValue.ToString(RegionalSettings);
                //
                // Save local value
                unitsPerMotorRevolutionOld = Sequence.UnitsPerMotorRevolution;
            }
            else if ((TravelingDistance < lowLimit |
                        TravelingDistance > highLimit))
            {
                TravelingDistanceText = initialValue.ToString(RegionalSettings);
            }

            #endregion
        }

        /// <summary>
        /// Only Skip changes the result here. Any other navigation leaves Result as it is.
        /// </summary>
        internal override void RefreshResultWhenLeaving(Sequence.Navigation navigation)
        {
            if (navigation != Sequence.Navigation.Skip)
            {
                return;
            }

			// An existing run result (Successful or Failed) is kept when skipping. Only a missing
			// or NotInitialized result becomes Skipped.
			if (Result == null || Result.Value == ResultValue.NotInitialized)
			{
				Result = new StepResult(ResultValue.Skipped);
			}
        }

        #endregion

        #region (Public) Commands
        /// <summary>
        /// Returns at once. Move runs on a thread-pool task, and the Progress instance created here
        /// posts its reports to the synchronization context of the calling thread, so
        /// StatusAndProgress changes there.
        /// </summary>
        public void StartMovement(CancellationToken cancellationToken)
        {
            // report status change
            IProgress<StateAndProgress> progress = new Progress<StateAndProgress>(reportedStatusAndProgress =>
            {
                StatusAndProgress = reportedStatusAndProgress;
            });

            // If the token is already cancelled, Task.Run does not start Move at all, and no
            // NotRunning report is sent.
            Task.Run(() => Move(progress, cancellationToken), cancellationToken);
        }
        #endregion

        #region ParamNotification
        private void ParameterResultNotificationHandler(object sender, ParameterResultEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            // Only verified values without error are used. Other notifications leave DriveFault
            // unchanged.
            if ((e.ParameterResult?.ParameterValue?.Value == null) || (e.ParameterResult.HasError) || !e.ParameterResult.ParameterValue.IsVerified)
            {
                return;
            }

            IndexId currentId = e.ParameterResult.ParameterValue.Parameter?.Id as IndexId;

            if (currentId == null)
            {
                return;
            }

            try
            {
                if (currentId.Equals(IndexId6041Sub0))
                {
                    uint statusword = Convert.ToUInt32(e.ParameterResult.ParameterValue.Value);
                    // Bit 3 (0x0008) of the CiA 402 statusword is the fault bit. It drives
                    // DriveFault and with it ResetFaultAvailable.
                    DriveFault = ((statusword & 0x0008) == 0x0008);
                }
            }
            catch
            {
            }
        }

        private void Move(IProgress<StateAndProgress> progress, CancellationToken cancellationToken)
        {
            Action restoreOnFault = null;
            try
            {
                //
                // Init result
                Result = new StepResult(ResultValue.NotInitialized);

                #region Read parameters
                //
                // Read all parameters
                IResult<IParameterResult> readResult_2824 = Read(IndexId2824Sub0);
                // Both reads are checked before any write, so a communication fault here changes
                // nothing on the drive.
                IResult<IParameterResult> readResult_608F = Read(IndexId608FSub1);
        
                //
                // Check the read results 
                if (readResult_608F.HasError || readResult_2824.HasError)
                {
                    Result = new StepResult(ResultValue.Failed, PredefinedError.CommunicationFault);
                    return;
                }
                restoreOnFault = () => Write(readResult_2824.ResultObject.ParameterValue);
                
				//
                // Get current encoders increments count
                double encoderIncrements = Convert.ToDouble(readResult_608F.ResultObject.ParameterValue.Value);

                //
                // Precompute scaled values:
                double unitsPerMotorRevolution = Sequence.UnitsPerMotorRevolution;
                // Worked numbers: 65536 increments per revolution, TravelingDistance 180 and 360
                // units per motor revolution give 32768 increments. Velocity 180 gives 32768
                // increments/s, and acceleration 720 gives 131072 increments/s².
                double distanceForIncrements = encoderIncrements * TravelingDistance / unitsPerMotorRevolution;
                double firstVelocityForIncrementsPerSec = encoderIncrements * LoadSideVelocity / unitsPerMotorRevolution;
                double accelerationForIncrementsPerSecSqr = encoderIncrements * LoadSideAcceleration / unitsPerMotorRevolution;
                // Distance in motor revolutions, e.g. 180 / 360 = 0.5. The test movement receives
                // this value, not increments.
                double distance = TravelingDistance / unitsPerMotorRevolution;
                // tAcc is the ramp time in seconds, e.g. 180 / 720 = 0.25 s. A
                // LoadSideAcceleration of 0 passes the setter's lower limit, so it is refused
                // before this division.
                if (LoadSideAcceleration <= 0)
                {
                    Result = new StepResult(ResultValue.Failed, PredefinedError.ParameterLimitReached);
                    return;
                }
                double tAcc = LoadSideVelocity / LoadSideAcceleration;
                // tGes is the constant-speed time plus one ramp, e.g. 32768 / 32768 + 0.25 = 1.25
                // s. It is used as the length of one observation period in the test movement.
                double tGes = distanceForIncrements / firstVelocityForIncrementsPerSec + tAcc;
                // rKorr is the ramp time as a percentage of the whole movement, e.g. 100 * 0.25 /
                // 1.25 = 20. It is passed on as the ramp acceleration time of the test movement.
                double rKorr = 100 * tAcc / tGes;
                #endregion

                #region Start of method described in §15
                if (HasParameter(IndexId500ASub170))
                {
                    #region Lanrovel TA-Library
                    // 2824:0 is written before the limits are raised and is restored from
                    // readResult_2824 after the branch; after an exception the catch below
                    // restores it and the raised limits.
                    Write(IndexId2824Sub0, 1);

                    // Save and set actual limits e.g. torque
                    bool goBackLimits = CheckLimitsAndSet_LanrovelTA();
                    if (goBackLimits == true)
                    {
                        restoreOnFault += RestoreLimits_LanrovelTA;
                    }

                    // Fault bug handling
                    CheckForBug(IndexId500ASub170);

                    // Start plausi test with Lanrovel TA-Library
                    Result = AutoTunerViaApplication(IndexId500ASub170, IndexId500ASub171, IndexId500ASub172, IndexId500ASub173, IndexId500ASub177, LoadSideAcceleration, LoadSideVelocity, TravelingDistance, cancellationToken, progress);

                    // Restore actual limits e.g. torque
                    if (goBackLimits == true)
                    {
                        RestoreLimits_LanrovelTA();
                    }
                    #endregion
                }
                else if (HasParameter(IndexId500DSub170))
                {
                    #region Lanrovel CIA 402 (advanced)
                    Write(IndexId2824Sub0, 1);

                    // Save and set actual limits e.g. torque
                    bool goBackLimits = CheckLimitsAndSet_CiaAdvanced();
                    if (goBackLimits == true)
                    {
                        restoreOnFault += RestoreLimits_CiaAdvanced;
                    }

                    // Fault bug handling
                    CheckForBug(IndexId500DSub170);

                    // Start plausi test with Lanrovel CIA 402 (advanced)
                    Result = AutoTunerViaApplication(IndexId500DSub170, IndexId500DSub171, IndexId500DSub172, IndexId500DSub173, IndexId500DSub177, accelerationForIncrementsPerSecSqr, firstVelocityForIncrementsPerSec, distanceForIncrements, cancellationToken, progress);

                    // Restore actual limits e.g. torque
                    if (goBackLimits == true)
                    {
                        RestoreLimits_CiaAdvanced();
                    }
                    #endregion
                }
                else
                {
                    #region Lanrovel CIA 402
                    // The test-movement path writes 0 here, while the other two paths write 1.
                    // AutoTunerViaTestMovement writes 0 again and restores the value it read
                    // itself.
                    Write(IndexId2824Sub0, 0);

                    // Save and set actual limits e.g. torque
                    bool goBackLimits = CheckLimitsAndSet_Cia();
                    if (goBackLimits == true)
                    {
                        restoreOnFault += RestoreLimits_Cia;
                    }

                    // Start plausi test with Lanrovel CIA 402
                    _ = MotorSpeedText; // Refreshes MotorSpeed from the current velocity
                    Result = AutoTunerViaTestMovement(tGes, rKorr, MotorSpeed, distance, cancellationToken, progress);

                    // Restore actual limits e.g. torque
                    if (goBackLimits == true)
                    {
                        RestoreLimits_Cia();
                    }
                    #endregion
                }
                #endregion

                //
                // Restore read parameters
                Write(readResult_2824.ResultObject.ParameterValue);
            }
            catch
            {
                try
                {
                    restoreOnFault?.Invoke();
                }
                catch
                {
                }
                //
                // Result to Failed
                Result = new StepResult(ResultValue.Failed, PredefinedError.InternalFault);
            }
            finally
            {
                // This always runs, even after an exception, so that the UI returns to NotRunning.
                // The navigation properties only re-enable once Status is NotRunning.
                if (progress != null)
                {
                    progress.Report(new StateAndProgress(Status.NotRunning, 0));
                }
            }
        }

        /// <summary>
        /// Obtains the current limits of e.g. torque
        /// </summary>
        /// <returns>If a limit was changed</returns>
        private bool CheckLimitsAndSet_Cia()
        {
            //
            // flag to go back to previus limits
            bool goBackLimits = false;

            //
            // Read parameters for Parameter Adaptation -> Change
            IResult<IParameterResult> readResult_6073Sub0 = Read(IndexId6073Sub0);     // Maximalstrom

            //
            // Obtain Limits
            maxStrom = Convert.ToDouble(readResult_6073Sub0.ResultObject.ParameterValue.Value);

            //
            // Set
            if (maxStrom < 150)
            {
                Write(IndexId6073Sub0, 150.0);
                goBackLimits = true;
            }


            //
            // Read parameters for Parameter Adaptation -> Change
            IResult<IParameterResult> readResult_6072Sub0 = Read(IndexId6072Sub0);     // Maximalmoment
            IResult<IParameterResult> readResult_60E0Sub0 = Read(IndexId60E0Sub0);     // max. pos. Drehmomentgrenze
            IResult<IParameterResult> readResult_60E1Sub0 = Read(IndexId60E1Sub0);     // max. neg. Drehmomentgrenze

            //
            // Obtain Limits
            maxMoment = Convert.ToDouble(readResult_6072Sub0.ResultObject.ParameterValue.Value);
            obereGrenze = Convert.ToDouble(readResult_60E0Sub0.ResultObject.ParameterValue.Value);
            untereGrenze = Convert.ToDouble(readResult_60E1Sub0.ResultObject.ParameterValue.Value);

            //
            // Set
            if (maxMoment < 100)
            {
                Write(IndexId6072Sub0, 100.0);
                goBackLimits = true;
            }
            if (obereGrenze < 100)
            {
                Write(IndexId60E0Sub0, 100.0);
                goBackLimits = true;
            }
            if (untereGrenze < 100)
            {
                Write(IndexId60E1Sub0, 100.0);
                goBackLimits = true;
            }

            //
            // Read parameters for Parameter Adaptation -> Change
            IResult<IParameterResult> readResult_2901Sub0 = Read(IndexId2901Sub0);     // Drehzahladaptionsfenster

            //
            // Obtain Limits
            drzAdaptVal = Convert.ToDouble(readResult_2901Sub0.ResultObject.ParameterValue.Value);

            //
            // Set
            if (drzAdaptVal < 100)
            {
                Write(IndexId2901Sub0, 100.0);
                goBackLimits = true;
            }

            IResult<IParameterResult> readResult_2981Sub0 = Read(IndexId2981Sub0);     // Positionsadaptionsfenster
            posAdaptVal = Convert.ToDouble(readResult_2981Sub0.ResultObject.ParameterValue.Value);
            // 2981:0 is always written with 100, even when it is already larger. It does not set
            // goBackLimits.
            Write(IndexId2981Sub0, 100.0);

            //
            // Info
            return goBackLimits;
        }

        /// <summary>
        /// Obtains the current limits of e.g. torque
        /// </summary>
        /// <returns>If a limit was changed</returns>
        private bool CheckLimitsAndSet_CiaAdvanced()
        {
            //
            // flag to go back to previus limits
            bool goBackLimits = false;

            //
            // Read parameters for Parameter Adaptation -> Change
            IResult<IParameterResult> readResult_6073Sub0 = Read(IndexId6073Sub0);     // Maximalstrom

            //
            // Obtain Limits
            maxStrom = Convert.ToDouble(readResult_6073Sub0.ResultObject.ParameterValue.Value);

            //
            // Set
            if (maxStrom < 150)
            {
                Write(IndexId6073Sub0, 150.0);
                goBackLimits = true;
            }


            //
            // Read parameters for Parameter Adaptation -> Change
            IResult<IParameterResult> readResult_6072Sub0 = Read(IndexId6072Sub0);     // Maximalmoment

            //
            // Obtain Limits
            maxMoment = Convert.ToDouble(readResult_6072Sub0.ResultObject.ParameterValue.Value);
            obereGrenze = Convert.ToDouble(Read(IndexId500DSub128).ResultObject.ParameterValue.Value);
            untereGrenze = Convert.ToDouble(Read(IndexId500DSub129).ResultObject.ParameterValue.Value);

            //
            // Set
            if (maxMoment < 100)
            {
                Write(IndexId6072Sub0, 100.0);
                goBackLimits = true;
            }


            //
            // Read parameters for Parameter Adaptation -> Change
            IResult<IParameterResult> readResult_2901Sub0 = Read(IndexId2901Sub0);     // Drehzahladaptionsfenster

            //
            // Obtain Limits
            drzAdaptVal = Convert.ToDouble(readResult_2901Sub0.ResultObject.ParameterValue.Value);

            //
            // Set
            if (drzAdaptVal < 100)
            {
                Write(IndexId2901Sub0, 100.0);
                goBackLimits = true;
            }

            IResult<IParameterResult> readResult_2981Sub0 = Read(IndexId2981Sub0);     // Positionsadaptionsfenster
            posAdaptVal = Convert.ToDouble(readResult_2981Sub0.ResultObject.ParameterValue.Value);
            Write(IndexId2981Sub0, 100.0);

            //
            // Info
            return goBackLimits;
        }

        /// <summary>
        /// Obtains the current limits of e.g. torque
        /// </summary>
        /// <returns>If a limit was changed</returns>
        private bool CheckLimitsAndSet_LanrovelTA()
        {
            //
            // flag to go back to previus limits
            bool goBackLimits = false;

            //
            // Read parameters for Parameter Adaptation -> Change
            IResult<IParameterResult> readResult_6073Sub0 = Read(IndexId6073Sub0);     // Maximalstrom

            //
            // Obtain Limits
            maxStrom = Convert.ToDouble(readResult_6073Sub0.ResultObject.ParameterValue.Value);

            //
            // Set
            if (maxStrom < 150)
            {
                Write(IndexId6073Sub0, 150.0);
                goBackLimits = true;
            }


            //
            // Read parameters for Parameter Adaptation -> Change
            IResult<IParameterResult> readResult_6072Sub0 = Read(IndexId6072Sub0);     // Maximalmoment
            // For this path, obereGrenze and untereGrenze hold 500A:128/129 instead of the
            // 60E0/60E1 torque limits.
            IResult<IParameterResult> readResult_500ASub128 = Read(IndexId500ASub128);     // max Abbremsung
            IResult<IParameterResult> readResult_500ASub129 = Read(IndexId500ASub129);     // max Beschleunigung

            //
            // Obtain Limits
            maxMoment = Convert.ToDouble(readResult_6072Sub0.ResultObject.ParameterValue.Value);
            obereGrenze = Convert.ToDouble(readResult_500ASub128.ResultObject.ParameterValue.Value);
            untereGrenze = Convert.ToDouble(readResult_500ASub129.ResultObject.ParameterValue.Value);

            //
            // Set
            if (maxMoment < 100)
            {
                Write(IndexId6072Sub0, 100.0);
                goBackLimits = true;
            }
            if (obereGrenze < 100)
            {
                Write(IndexId500ASub128, 100.0);
                goBackLimits = true;
            }
            if (untereGrenze < 100)
            {
                Write(IndexId500ASub129, 100.0);
                goBackLimits = true;
            }


            //
            // Read parameters for Parameter Adaptation -> Change
            IResult<IParameterResult> readResult_2901Sub0 = Read(IndexId2901Sub0);     // Drehzahladaptionsfenster

            //
            // Obtain Limits
            drzAdaptVal = Convert.ToDouble(readResult_2901Sub0.ResultObject.ParameterValue.Value);

            //
            // Set
            if (drzAdaptVal < 100)
            {
                Write(IndexId2901Sub0, 100.0);
                goBackLimits = true;
            }

            IResult<IParameterResult> readResult_2981Sub0 = Read(IndexId2981Sub0);     // Positionsadaptionsfenster
            posAdaptVal = Convert.ToDouble(readResult_2981Sub0.ResultObject.ParameterValue.Value);
            Write(IndexId2981Sub0, 100.0);

            //
            // Info
            return goBackLimits;
        }

        /// <summary>
        /// Sets the past limits of e.g. torque
        /// </summary>
        private void RestoreLimits_Cia()
        {
            //
            // Set max. Drehmoment
            Write(IndexId6072Sub0, maxMoment);
            //
            // Set max Strom
            Write(IndexId6073Sub0, maxStrom);
            //
            // Set max Brems-Drehmoment
            Write(IndexId60E0Sub0, obereGrenze);
            //
            // Set max beschl. Drehmoment
            Write(IndexId60E1Sub0, untereGrenze);
            //
            // Set Drehzahladaptionsfenster
            Write(IndexId2901Sub0, drzAdaptVal);
            //
            // Set Positionsadaptionsfenster
            Write(IndexId2981Sub0, posAdaptVal);
        }

        /// <summary>
        /// Sets the past limits of e.g. torque
        /// </summary>
        private void RestoreLimits_CiaAdvanced()
        {
            //
            // Set max. Drehmoment
            Write(IndexId6072Sub0, maxMoment);
            //
            // Set max Strom
            Write(IndexId6073Sub0, maxStrom);
            //
            // Set max Brems-Drehmoment
            Write(IndexId500DSub128, obereGrenze);
            //
            // Set max beschl. Drehmoment
            Write(IndexId500DSub129, untereGrenze);
            //
            // Set Drehzahladaptionsfenster
            Write(IndexId2901Sub0, drzAdaptVal);
            //
            // Set Positionsadaptionsfenster
            Write(IndexId2981Sub0, posAdaptVal);
        }

        /// <summary>
        /// Sets the past limits of e.g. torque
        /// </summary>
        private void RestoreLimits_LanrovelTA()
        {
            //
            // Set max. Drehmoment
            Write(IndexId6072Sub0, maxMoment);
            //
            // Set max Strom
            Write(IndexId6073Sub0, maxStrom);
            //
            // Set max Brems-Drehmoment
            Write(IndexId500ASub128, obereGrenze);
            //
            // Set max beschl. Drehmoment
            Write(IndexId500ASub129, untereGrenze);
            //
            // Set Drehzahladaptionsfenster
            Write(IndexId2901Sub0, drzAdaptVal);
            //
            // Set Positionsadaptionsfenster
            Write(IndexId2981Sub0, posAdaptVal);
        }

        /// <summary>
        /// Autotuner via Application movement
        /// </summary>
        /// <param name="param_indexCommand">Index of the command</param>
        /// <param name="param_indexVel">Index of the velocity parameter</param>
        /// <param name="param_indexAcc">Index of the acceleration parameter</param>
        /// <param name="param_indexPos">Index of the distance parameter</param>
        /// <param name="param_indexState">Index of the state parameter</param>
        /// <param name="Acceleration">Acceleration</param>
        /// <param name="Speed">speed</param>
        /// <param name="Distance">distance</param>
        /// <param name="cancellationToken"></param>
        /// <param name="progress"></param>
        /// <returns></returns>
        private StepResult AutoTunerViaApplication(IndexId param_indexCommand, IndexId param_indexVel, IndexId param_indexAcc, IndexId param_indexPos, IndexId param_indexState, double Acceleration, double Speed, double Distance, CancellationToken cancellationToken, IProgress<StateAndProgress> progress)
        {
            //
            // Read
            IResult<IParameterResult> readResult_VEL = Read(param_indexVel);
            IResult<IParameterResult> readResult_ACC = Read(param_indexAcc);
            IResult<IParameterResult> readResult_POS = Read(param_indexPos);
            //
            // Write
            Write(param_indexVel, Speed);
            Write(param_indexAcc, Acceleration);
            Write(param_indexPos, Distance);
            // Writing 1 to the command parameter starts the drive's tuning. The loop below polls
            // the same parameter for status.
            Write(param_indexCommand, 1);


            // loops
            bool next = true;
            bool cancel;
            bool ok;
            bool warning;

            // Do movement while cancel or timeout or warn state or error or ok
            do
            {
                // The poll interval is 100 ms. There is no timeout: the loop only ends on ok,
                // cancellation, a warning state of 2, or a command value above 99.
                Thread.Sleep(100);

                // Read status
                IResult<IParameterResult> readResult_0x2020 = Read(param_indexCommand);
                IResult<IParameterResult> readResult_STATE = Read(param_indexState);

                // :::: OK handle :::
                ok = (Convert.ToInt32(readResult_0x2020.ResultObject.ParameterValue.Value) == 0);
                //
                // Obtain state (>6)
                ok = ok && Convert.ToInt32(readResult_STATE.ResultObject.ParameterValue.Value) > 6;

                // :::: ERROR handle :::
                //
                // Result word
                bool applicationError = Convert.ToInt32(readResult_0x2020.ResultObject.ParameterValue.Value) > 99;

                // :::: WARNING handle :::
                warning = (GetWarnState() == 2);

                // :::: CANCEL handle :::
                if (cancellationToken.IsCancellationRequested)
                {
                    // 16 is written on every pass while cancellation is requested. The loop ends
                    // in the same pass because cancel is then true.
                    Write(param_indexCommand, 16); // abort
                }
                cancel = cancellationToken.IsCancellationRequested || warning || applicationError;

                // run while: !ok & !cancel
                if (ok || cancel)
                {
                    next = false;
                }

                //
                // Convert result to 0...100%
                int act_status = Convert.ToInt32(readResult_0x2020.ResultObject.ParameterValue.Value);
                if (act_status < 20)
                {
                    act_status = 0;
                }
                else if (act_status > 100)
                {
                    act_status = 100;
                }

                // Update StatusAndProgress
                if (progress != null)
                {
                    progress.Report(new StateAndProgress(Status.Running, act_status));
                }

            } while (next);

            //
            // Write back stored values
            Write(readResult_ACC.ResultObject.ParameterValue);
            Write(readResult_VEL.ResultObject.ParameterValue);
            Write(readResult_POS.ResultObject.ParameterValue);


            // Error handling
            if (cancel)
            {
                // Cancellation is checked first, so a user abort is reported as CanceledByUser
                // even if a warning or error occurred in the same pass.
                if (cancellationToken.IsCancellationRequested)
                {
                    Result = new StepResult(ResultValue.Failed, PredefinedError.CanceledByUser);
                }
                else if (warning)
                {
                    Result = new StepResult(ResultValue.Failed, PredefinedError.DeviceFault);
                }
                else
                {
                    Result = new StepResult(ResultValue.Failed, PredefinedError.InternalFault);
                }
            }
            else
            {
                Result = new StepResult(ResultValue.Successful);
            }
            return Result;
        }

        /// <summary>
        /// Checks for Drive faults bug and calls OnLine auto control
        /// </summary>
        /// <param name="indexCommand">"Online auto control" index</param>
        /// <returns>StepResult delivered as 'successful' for a successful step end</returns>
        private StepResult CheckForBug(IndexId indexCommand)
        {
            //
            // Read
            IResult<IParameterResult> readResult_2824 = Read(IndexId2824Sub0);      // Zustandsautomat
            IResult<IParameterResult> readResult_2825 = Read(IndexId2825Sub0);      // PLC Control
            IResult<IParameterResult> readResult_6061 = Read(IndexId6061Sub0);      // Betriebsart

            // The non-short-circuit | evaluates all three HasError flags, which is harmless here
            // because they are plain reads.
            if (readResult_2824.HasError | readResult_2825.HasError | readResult_6061.HasError)
            {
                Result = new StepResult(ResultValue.Failed, PredefinedError.CommunicationFault);
                return Result;
            }

            //
            // Check conditions
            bool chk_Read_2824 = (Convert.ToInt32(readResult_2824.ResultObject.ParameterValue.Value) == 1);
            bool chk_Read_2825 = (Convert.ToInt32(readResult_2825.ResultObject.ParameterValue.Value) == 0);
            bool chk_Read_6061 = (Convert.ToInt32(readResult_6061.ResultObject.ParameterValue.Value) == -11);

            //
            // All conditions?
            if (chk_Read_2824 & chk_Read_2825 & chk_Read_6061)
            {
                //
                // Write the control
                Write(indexCommand, 16);
            }

            //
            // Result to Successful
            Result = new StepResult(ResultValue.Successful);
            return Result;
        }

        /// <summary>
        /// Autotuner via test movement
        /// </summary>
        /// <param name="tGes">Total time of the movement</param>
        /// <param name="rampe">Ramp acceleration time</param>
        /// <param name="motorSpeed">Motor speed in motor units</param>
        /// <param name="motorDistanz">Distance in motor units</param>
        private StepResult AutoTunerViaTestMovement(double tGes, double rampe, double motorSpeed, double motorDistanz, CancellationToken cancellationToken, IProgress<StateAndProgress> progress)
        {
            #region Read parameters for Parameter Adaptation -> State
            //
            // Read parameters for Parameter Adaptation -> Change
            IResult<IParameterResult> readResult_2824Sub0 = Read(IndexId2824Sub0);      // Zustandsautomat
            IResult<IParameterResult> readResult_2831Sub0 = Read(IndexId2831Sub0);      // limit flags
            IResult<IParameterResult> readResult_Sub1_2825Sub0 = Read(IndexId2825Sub0); // PLC Control
            IResult<IParameterResult> readResult_2980Sub0 = Read(IndexId2980Sub0);      // Posregelung Poskomponente
            IResult<IParameterResult> readResult_2900Sub1 = Read(IndexId2900Sub1);      // Drehzahlgeschw.Regel.geschw 1
            IResult<IParameterResult> readResult_2900Sub2 = Read(IndexId2900Sub2);      // Drehzahlgeschw.Rege.Zeitkons 2
            IResult<IParameterResult> readResult_2820Sub1 = Read(IndexId2820Sub1);      // inverter operating mode

            //
            // Check the read results 
            if (readResult_2824Sub0.HasError | readResult_2831Sub0.HasError | readResult_Sub1_2825Sub0.HasError | readResult_2980Sub0.HasError | readResult_2900Sub1.HasError | readResult_2900Sub2.HasError | readResult_2820Sub1.HasError)
            {
                Result = new StepResult(ResultValue.Failed, PredefinedError.CommunicationFault);
                return Result;
            }

            // Checked after the reads but before any write, so an unsupported firmware leaves the
            // drive unchanged.
            if (!Sequence.TestMovementWithRampSupported)
            {
                Result = new StepResult(ResultValue.Failed, PredefinedError.NotSupportedByFirmware);
                return Result;
            }

            double posDCVelocity = Convert.ToDouble(readResult_2900Sub1.ResultObject.ParameterValue.Value);
            // A starting gain near zero would keep the step size (25 % of it) near zero, so it is
            // replaced by 0.00004.
            if (posDCVelocity < 0.00001)
            {
                posDCVelocity = 0.00004;
            }
            double posDCVelocitySchritt = posDCVelocity * 0.25;
            double DRZ_gain = 1000;
            double POS_Kv = 10;
            // The distance is clamped to 0.1 to 1000 motor revolutions with its sign kept. A
            // distance of exactly 0 has sign 0 and stays 0.
            if (Math.Abs(motorDistanz) < 0.1)
            {
                motorDistanz = 0.1 * Math.Sign(motorDistanz);
            }
            if (Math.Abs(motorDistanz) > 1000)
            {
                motorDistanz = 1000 * Math.Sign(motorDistanz);
            }
            #endregion

            //
            // Info
            Write(IndexId2824Sub0, 0);      // Zustandsautomatet nach index 2824:0: Controllerfreigabe, kein DC-Halt und offene Trajektorie
            Write(IndexId2825Sub0, 0x11);   // PLC Control

            //
            // Write values for test movement
            Write(IndexId2921Sub1, 0);              // schaltet den Testrampengenerator ab
            Write(IndexId2921Sub2, motorDistanz);   // Ramp destination position
            Write(IndexId2921Sub3, motorSpeed);     // Ramp max speed
            Write(IndexId2921Sub4, rampe);          // Ramp acceleration time
            Write(IndexId2921Sub5, 1);              // Ramp mode: with speed reference 

            //
            // Enable move
            bool mi32BreakInUse = Convert.ToInt32(readResult_2820Sub1.ResultObject.ParameterValue.Value) == 1;
            EnableInverter(mi32BreakInUse);
        
            //
            // Control flags
            test_abgebrochen = false;
            bool next = true;
            bool trajIsStopped = false;
            int warnState;

            //
            // status indication for progress-bar
            int statusAnzeige = 0;
            int NumberOfPosDCReductions = 0;
            bool overLimits = false;

            //
            // For fast identification of plant
            //
            int zeitraster = Convert.ToInt32((tGes / 0.1));
            // zeitrasterTemp counts down one per 100 ms loop pass. When it reaches zero, the drive
            // has run one full movement period without instability at the current setting.
            int zeitrasterTemp = zeitraster++;
            //
            // Lower limit of the velocity controller time constant
            double DRZFilter = 16 * (Sequence.TFilterDrz + 0.5);

            //
            // get ramp value of index: 2921:3 Ramp max speed e.g. 30
            IResult<IParameterResult> readResult_2921Sub3 = Read(IndexId2921Sub3);

            #region Velocity: Non-optimized velocity gain / gain begrenzen
            //
            // Velocity gain / gain begrenzen
            Write(IndexId2900Sub2, DRZ_gain);

            //
            // Position gain / gain begrenzen
            Write(IndexId2980Sub0, POS_Kv);

            //
            // Run the motor with the current settings
            do
            {
                //
                // Wait
                Thread.Sleep(Convert.ToInt32(100));


                // Update StatusAndProgress
                if (progress != null)
                {
                    progress.Report(new StateAndProgress(Status.Running, statusAnzeige));
                }


                //
                // Trajectory is stopped
                Write(IndexId2921Sub1, 1);
                Write(readResult_2921Sub3.ResultObject.ParameterValue);


                //
                // check speed and Limit flags and Warning flags

                // if statement inside loop
                int stabIndicator = GetStabIndicator();
                int limitOrWarningFlags = GetLimitFlags();
                // A negative value from either helper means a read failed. This ends the phase
                // with next = false, so the original gains are restored.
                if ((stabIndicator >= 0) & (limitOrWarningFlags >= 0))
                {
                    //
                    // velocity control OK and Limits state is 0
                    if (stabIndicator < 2 && limitOrWarningFlags == 0)
                    {
                        //
                        // count
                        zeitrasterTemp--;
                        if (zeitrasterTemp <= 0)
                        {
                            //
                            // keep increasing speed until speed limit is reached.
                            posDCVelocity += posDCVelocitySchritt;
                            Write(IndexId2900Sub1, posDCVelocity);

                            //
                            // reset count
                            zeitrasterTemp = zeitraster;

                            //
                            // Gain progress bar on success
                            NumberOfPosDCReductions++;

                            // Progress shows 20 % after the second increase and 40 % after more
                            // than 20 steps. Instability sets the counter to 21, so progress
                            // reaches at least the 40 % level.
                            if (NumberOfPosDCReductions > 1)
                            {
                                statusAnzeige = 20;
                            }

                            if (NumberOfPosDCReductions > 20)
                            {
                                statusAnzeige = 40;
                            }
                        }
                    }
                    else
                    {     //
                          // stabindicator>=2 || limit_stat>0:
                          //
                          // an unstability has been detected: reduce the speed
                          //
                          // if the "reduce" number is already higher than 0
                          // it means the list of parameters has been chosen and
                          // repetition of the test must done with the same list
                          // of parameters
                          //
                          // else the list of parameters is not choosen yet

                          // Only for Statuswort Pfeiler der Statusanzeige
                        if (overLimits)
                        {
                            posDCVelocity = posDCVelocity - posDCVelocitySchritt;
                            posDCVelocity = 0.45 * posDCVelocity;   // Nur für Statuswort Pfeiler
                            next = true;
                            trajIsStopped = true;
                        }
                        else
                        {
                            if (NumberOfPosDCReductions <= 20)
                            {
                                NumberOfPosDCReductions = 21;
                            }

                            posDCVelocity = posDCVelocity - (3 * posDCVelocitySchritt);
                            // The gain is kept at 0.00001 or more, so it stays positive after the
                            // three-step reduction.
                            if (posDCVelocity < 0.00001)
                            {
                                posDCVelocity = 0.00001;
                            }

                            posDCVelocitySchritt = posDCVelocitySchritt * 0.33;
                            overLimits = true;
                        }

                        //
                        // gain reduction
                        Write(IndexId2900Sub1, posDCVelocity);

                        //
                        // reset
                        zeitrasterTemp = zeitraster;

                        //
                        // Waiting
                        while (zeitrasterTemp > 0)
                        {
                            zeitrasterTemp--;

                            Write(readResult_2921Sub3.ResultObject.ParameterValue);

                            Thread.Sleep(Convert.ToInt32(100));
                        }

                        //
                        // reset
                        zeitrasterTemp = zeitraster;
                    }
                }
                else
                {
                    //
                    // Err
                    next = false;
                    trajIsStopped = true;
                }

                //
                // Check Warning
                warnState = GetWarnState();

                // Handle cancel
                if (cancellationToken.IsCancellationRequested || warnState > 0)
                {
                    test_abgebrochen = cancellationToken.IsCancellationRequested;
                    next = false;
                    trajIsStopped = true;
                }
            } while (!trajIsStopped);
            #endregion

            // Saves velocity gain
            double VelocityGainOpt = posDCVelocity * ZnFactorVelGain;

            #region Velocity: time constant
            // The counter is raised to 41 so that the 60 % progress level applies from the first
            // halving.
            if (NumberOfPosDCReductions <= 40)
            {
                NumberOfPosDCReductions = 41;
            }

            //
            // reset
            zeitrasterTemp = zeitraster;

            //
            // Run only if the previous phase ended successfully
            trajIsStopped = test_abgebrochen | !next;
            next = false;
            while (!trajIsStopped)
            {
                //
                // Wait
                Thread.Sleep(Convert.ToInt32(100));


                // Update StatusAndProgress
                if (progress != null)
                {
                    progress.Report(new StateAndProgress(Status.Running, statusAnzeige));
                }


                //
                // Trajectory is stopped
                Write(IndexId2921Sub1, 1);
                Write(readResult_2921Sub3.ResultObject.ParameterValue);


                //
                // check Velocity and Limit flags
                int stabIndicator = GetStabIndicator();
                int limitOrWarningFlags = GetLimitFlags();
                if ((stabIndicator >= 0) & (limitOrWarningFlags >= 0))
                {
                    if (stabIndicator < 2 && limitOrWarningFlags == 0)
                    {
                        zeitrasterTemp--;
                        if (zeitrasterTemp <= 0)
                        {
                            //
                            // halve the time constant down to the filter limit
                            DRZ_gain = DRZ_gain * 0.5;
                            if (DRZ_gain < DRZFilter)
                            {
                                DRZ_gain = DRZFilter;
                                next = true;
                                trajIsStopped = true;
                            }
                            Write(IndexId2900Sub2, DRZ_gain);

                            //
                            // reset
                            zeitrasterTemp = zeitraster;

                            NumberOfPosDCReductions++;
                            if (NumberOfPosDCReductions > 40)
                            {
                                statusAnzeige = 60;
                            }
                        }
                    }
                    else
                    {
                        //
                        // an unstability has been detected: go back to the last stable time constant
                        DRZ_gain = 2 * DRZ_gain;
                        Write(IndexId2900Sub2, DRZ_gain);
                        next = true;
                        trajIsStopped = true;
                    }
                }
                else
                {
                    //
                    // Err
                    next = false;
                    trajIsStopped = true;
                }

                //
                // Check Warning
                warnState = GetWarnState();

                // Handle cancel
                if (cancellationToken.IsCancellationRequested || warnState > 0)
                {
                    test_abgebrochen = cancellationToken.IsCancellationRequested;
                    next = false;
                    trajIsStopped = true;
                }
            }
            #endregion

            // Saves velocity time constant
            double VelocityTimeOpt = DRZ_gain * ZnFactorVelTime;

            #region Vergrößerung der Parameter
            //
            // reset
            zeitrasterTemp = zeitraster;

            //
            // look for the high limit of the position gain
            double posAbsoluteLimit;
            // The parameter's own high limit is used when it has a linear range. Otherwise 1000 is
            // used.
            if (GetParameter(IndexId2980Sub0).Option is ILinearValue parameterMinMax)
            {
                posAbsoluteLimit = Convert.ToDouble(parameterMinMax.HighLimit.Value);
            }
            else
            {
                posAbsoluteLimit = 1000.0;
            }

            //
            // Do again while cancel or timeout or over limit
            bool over_limit = false;    // not forced
            int NumberOfPosDCStep = 0;
            // The step is 6 × POS_Kv = 60. The search continues from posDCVelocity, which still
            // holds the velocity gain from the first phase.
            posDCVelocitySchritt = POS_Kv * 6;
            // Like the previous phase, this runs only after success and is skipped after cancel or
            // error.
            trajIsStopped = test_abgebrochen | !next;
            next = false;
            do
            {
                //
                // Wait
                Thread.Sleep(Convert.ToInt32(100));


                // Update StatusAndProgress
                if (progress != null)
                {
                    progress.Report(new StateAndProgress(Status.Running, 80));
                }


                //
                // Trajectory is stopped
                Write(IndexId2921Sub1, 1);
                Write(readResult_2921Sub3.ResultObject.ParameterValue);


                //
                // check Velocity and Limit flags

                // if statement inside loop
                int stabIndicator = GetStabIndicator();
                int limitOrWarningFlags = GetLimitFlags();
                if ((stabIndicator >= 0) & (limitOrWarningFlags >= 0))
                {
                    if (stabIndicator < 2 && limitOrWarningFlags == 0)
                    {
                        zeitrasterTemp--;
                        if (zeitrasterTemp <= 0)
                        {
                            NumberOfPosDCStep++;
                            //
                            // Gain erhöhen
                            posDCVelocity = posDCVelocity + posDCVelocitySchritt;

                            //
                            // gain reduction
                            if (posDCVelocity < posAbsoluteLimit)
                            {
                                Write(IndexId2980Sub0, posDCVelocity);
                            }
                            else
                            {
                                over_limit = true;
                                next = false;
                                trajIsStopped = true;
                            }

                            //
                            // reset
                            zeitrasterTemp = zeitraster;
                        }
                    }
                    else
                    {
                        //
                        // an unstability has been detected: reduce the gain
                        if (NumberOfPosDCStep > 5)
                        {
                            posDCVelocity = posDCVelocity - posDCVelocitySchritt;
                            //
                            // should give a good gain for normal application
                            posDCVelocity = ZnFactorPosGain * posDCVelocity;
                            next = true;
                            trajIsStopped = true;
                        }
                        else
                        {
                            posDCVelocity = posDCVelocity - (2 * posDCVelocitySchritt);
                            // This keeps the position gain at 0.1 or more after the two-step
                            // reduction.
                            if (posDCVelocity < 0.1)
                            {
                                posDCVelocity = 0.1;
                            }

                            posDCVelocitySchritt = posDCVelocitySchritt * 0.25;
                        }

                        //
                        // gain reduction
                        Write(IndexId2980Sub0, posDCVelocity);

                        //
                        // reset
                        zeitrasterTemp = zeitraster;

                        //
                        // Waiting
                        while (zeitrasterTemp > 0)
                        {
                            zeitrasterTemp--;

                            Write(readResult_2921Sub3.ResultObject.ParameterValue);

                            Thread.Sleep(Convert.ToInt32(100));
                        }

                        //
                        // reset
                        zeitrasterTemp = zeitraster;
                    }
                }
                else
                {
                    //
                    // Err
                    next = false;
                    trajIsStopped = true;
                }

                //
                // Check Warning
                warnState = GetWarnState();

                // Handle cancel
                if (cancellationToken.IsCancellationRequested || warnState > 0)
                {
                    test_abgebrochen = cancellationToken.IsCancellationRequested;
                    next = false;
                    trajIsStopped = true;
                }
            } while (!trajIsStopped);
            #endregion

            //
            // Error handling
            //
            if (next == false)
            {
                Write(readResult_2900Sub1.ResultObject.ParameterValue);
                Write(readResult_2900Sub2.ResultObject.ParameterValue);
                Write(readResult_2980Sub0.ResultObject.ParameterValue);
            }
            else
            {
                #region recording trajectory - moving back to initial position
                //
                // Write values for gains
                Write(IndexId2900Sub1, VelocityGainOpt);    // Velocity gain (Speed Controller Proportional gain(Kp phn) )
                Write(IndexId2900Sub2, VelocityTimeOpt);    // Velocity gain (Speed Controller Integral time (Tn int) )

                //
                // 5s Wait with check for error
                DateTime time = DateTime.Now;       // Use current time
                DateTime endWaiting = time.AddSeconds(5); // waiting for 5 seconds

                do
                {
                    // Check
                    Write(readResult_2921Sub3.ResultObject.ParameterValue);

                    Thread.Sleep(Convert.ToInt32(100));
                } while (Is_Stopped(5) == false && DateTime.Now < endWaiting);
                #endregion
            }

            //
            // Info
            DisableInverter();              // disable the drive
            Write(IndexId2921Sub1, 0);      // Writes back to normal mode
            Write(readResult_Sub1_2825Sub0.ResultObject.ParameterValue);
            Write(readResult_2824Sub0.ResultObject.ParameterValue);

            if (!next)
            {
                // Precedence: cancel, then warning, then position limit reached, and anything else
                // (such as a read error) is InternalFault.
                if (test_abgebrochen)
                {
                    Result = new StepResult(ResultValue.Failed, PredefinedError.CanceledByUser);
                }
                else if (warnState > 0)
                {
                    Result = new StepResult(ResultValue.Failed, PredefinedError.DeviceFault);
                }
                else if (over_limit)
                {
                    Result = new StepResult(ResultValue.Failed, PredefinedError.ParameterLimitReached);
                }
                else
                {
                    Result = new StepResult(ResultValue.Failed, PredefinedError.InternalFault);
                }
            }
            else
            {
                Result = new StepResult(ResultValue.Successful);
            }
            return Result;
        }

        /// <summary>
        /// Returns -1 if the read failed, 1 if any bit in mask 0x002F is set, and 0 otherwise.
        /// Callers treat any negative value as an error.
        /// </summary>
        private int GetLimitFlags()
        {
            int stopped = 0;

            IResult<IParameterResult> parameterResult = Read(IndexId2831Sub0); // Limit flags
            if (parameterResult.HasError)
            {
                stopped = -1;
            }
            else if ((Convert.ToInt32(parameterResult.ResultObject.ParameterValue.Value) & 0x002F) > 0)
            {
                stopped = 1;
            }

            return stopped;
        }

        /// <summary>
        /// Does nothing when no IResetError service is registered.
        /// </summary>
        public void ResetFault()
        {
            IResetError resetErrorService = SystemManager.GetService<IResetError>();
            if (resetErrorService != null)
            {
                resetErrorService.ResetError(Sequence.Device, 0);
            }
        }

        /// <summary>
        /// The factors are written only if the drive has the matching tuning parameter set and
        /// Sequence.AutoTunerOptGoalExist is true. Gain factors go over as percentages (0.5 → 50),
        /// while ZnFactorVelTime goes as is.
        /// </summary>
        public void WriteOptimizationGoal()
        {
            if (HasParameter(IndexId500ASub170) & Sequence.AutoTunerOptGoalExist)
            {
                Write(IndexId500ASub175, 100.0 * ZnFactorVelGain);
                Write(IndexId500ASub176, ZnFactorVelTime);
                Write(IndexId500ASub178, 100.0 * ZnFactorPosGain);
                Write(IndexId500ASub179, 100.0 * ZnFactorExtPosGain);
            }
            if (HasParameter(IndexId500DSub170) & Sequence.AutoTunerOptGoalExist)
            {
                Write(IndexId500DSub175, 100.0 * ZnFactorVelGain);
                Write(IndexId500DSub176, ZnFactorVelTime);
                Write(IndexId500DSub178, 100.0 * ZnFactorPosGain);
                Write(IndexId500DSub179, 100.0 * ZnFactorExtPosGain);
            }
        }
        #endregion

        #region Navigation
        public override bool NavigateBackwardEnabled
        {
            get { return StatusAndProgress.Status == Status.NotRunning; }
        }

        public override bool SkipAvailable
        {
            get { return true; }
        }

        public override bool SkipEnabled
        {
            get { return StatusAndProgress.Status == Status.NotRunning; }
        }

        public override bool NavigateForwardEnabled
        {
            // Forward is allowed only after a successful run. A skipped or failed result requires
            // Skip.
            get { return (StatusAndProgress.Status == Status.NotRunning && Result != null && Result.Value == ResultValue.Successful); }
        }

        public override bool CloseEnabled
        {
            get { return StatusAndProgress.Status == Status.NotRunning; }
        }

        public override bool ExportAvailable
        {
            get { return false; }
        }

        public override bool ExportEnabled 
        {
            get { return StatusAndProgress.Status != Status.Running; }
        }

        public bool ResetFaultAvailable
        {
            // Offered only while no run is active and the statusword fault bit is set.
            get { return StatusAndProgress.Status != Status.Running && DriveFault; }
        }
        #endregion
    }
}
