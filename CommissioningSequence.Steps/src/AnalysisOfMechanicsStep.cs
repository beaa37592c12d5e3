/*
 * Identifies the mechanics behind a drive by exciting the motor, recording torque and speed with
 * the device oscilloscope, turning the recordings into a Bode diagram and fitting one-, two- and
 * three-mass models to it. StartAnalysis runs Analysis on a worker task, which calls
 * MeasureBodeData (ParameterizeBodeOscilloscope, GetBodeTimeCourse, CalculateBodeFFT), then
 * FitBodeMechanics, SetNotchFilter and WriteSimParameterValues. Import feeds a file written by
 * Export into the same fitting path. Curves live in three-slot jagged arrays: [0] frequency, [1]
 * gain in dB, [2] phase in degrees. The chosen model is copied into Sequence.FittingResult, which
 * the filter and simulation writers then read.
 */
using Lanrovel.Engineering;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Logging.Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommissioningSequence.Tools;

using CustomFitting = CommissioningSequence.Tools.Fitting;

namespace CommissioningSequence.Steps
{
	public class AnalysisOfMechanicsStep : Step
	{
		/// <summary>
		/// Holds GetScaling's last return value, so Activate retries the scaling reads on every
		/// activation until one attempt succeeds.
		/// </summary>
		private bool scalingAlreadyManaged;
		/// <summary>
		/// UnitsPerMotorRevolution as it was when the velocity was last seeded; Activate compares
		/// against it to decide whether the entered velocity must be reset.
		/// </summary>
		private double unitsPerMotorRevolutionOld;

		/// <summary>
		/// Sample time in microseconds of the first, fast recording. Export writes it as SampleTime
		/// and builds the time axis from it, and the code chooses 256-point windows and its bin
		/// spacing by comparing it with 62.5.
		/// </summary>
		private const double sampleRateFast = 62.5;

		/// <summary>
		/// Sample time in microseconds of the second, slow recording, which is only made when both
		/// sequences are requested; compared with 2000 to pick the 256-point low-range window.
		/// </summary>
		private const double sampleRateSlow = 2000;

		/// <summary>
		/// Squared-error score per model from FitBodeMechanics, index 0 one-mass, 1 two-mass, 2
		/// three-mass; each is the frequency-weighted sum of squared complex differences, or a
		/// sentinel when the fit is unusable.
		/// </summary>
		private readonly double[] fehlerquadrat = new double[3];
		/// <summary>
		/// Summed absolute gain difference in dB per model, same indexing as fehlerquadrat; this
		/// score, not the squared one, decides which model is output.
		/// </summary>
		private readonly double[] fehlerbetragAmp = new double[3];
		/// <summary>
		/// Raw samples of the fast recording: CalculateBodeFFT scales [0] as the torque channel and
		/// [1] as the speed channel; Import sets every element of [2] to 1.0.
		/// </summary>
		private readonly double[][] zeitverlaufHighMFE = new double[3][];
		/// <summary>
		/// Same layout for the slow recording; filled only when both sequences are measured, or
		/// imported from a file that contains both.
		/// </summary>
		private readonly double[][] zeitverlaufLowMFE = new double[3][];
		/// <summary>
		/// True after a recording without error or after a completed import; together with imported
		/// it decides ExportAvailable.
		/// </summary>
		private bool bodeMeasurementSuccessful;
		/// <summary>
		/// Set by Import and cleared by Analysis; while it is true ExportAvailable is false.
		/// </summary>
		private bool imported;
		/// <summary>
		/// Set inside the polling loops of GetBodeTimeCourse when the deadline passes; reset before
		/// each of the two recordings.
		/// </summary>
		private bool timeOut;
		/// <summary>
		/// Set inside the polling loops when the cancellation token is signalled; reset before each
		/// recording, so the second run starts clean.
		/// </summary>
		private bool bodeAbort;
		/// <summary>
		/// True when simulation parameters exist and the switch read at the start of Analysis is
		/// above zero; it swaps the scope's speed symbol and suppresses writing sim results in
		/// Analysis.
		/// </summary>
		private bool simActivated;
		/// <summary>
		/// Rounded motor speed last computed by the MotorSpeedText getter; GetBodeTimeCourse writes
		/// it as the test speed and CalculateBodeFFT subtracts it from the fast speed samples.
		/// </summary>
		private double testDrz;

		/// <summary>
		/// Clamped, formatted velocity text kept for the bound LoadSideVelocityText property.
		/// </summary>
		private string loadSideVelocityText;
		private bool mfeHighAndMfeLow;
		private StateAndProgress statusAndProgress;

		//----------------------------------------------------------
		// Constructors
		//----------------------------------------------------------

		public AnalysisOfMechanicsStep(Sequence sequence)
			: base(sequence)
		{
			// Parameter monitoring is only initialized when a device is present, so the step can
			// be constructed without one.
			if (sequence?.Device != null)
			{
				parameterMonitorComponent.Initialize(sequence.Device);
			}

			// Starts idle; Percentage of a NotRunning state always reads -1.
			this.StatusAndProgress = new StateAndProgress(Status.NotRunning, -1);

			// Each curve set gets three slots; the inner arrays stay null until a measurement, an
			// import or a fit fills them.
			this.FrequenzverlaufGemessenHigh = new double[3][];
			this.FrequenzverlaufGemessenLow = new double[3][];
			this.FrequenzverlaufGemessenSumme = new double[3][];
			this.FrequenzverlaufGefittetEMS = new double[3][];
			this.FrequenzverlaufGefittetZMS = new double[3][];
			this.FrequenzverlaufGefittetDMS = new double[3][];
			this.FrequenzverlaufGefittetFinal = new double[3][];
		}

		//----------------------------------------------------------
		// Properties
		//----------------------------------------------------------

		public double[][] FrequenzverlaufGemessenHigh { get; }
		public double[][] FrequenzverlaufGemessenLow { get; }
		public double[][] FrequenzverlaufGemessenSumme { get; }
		public double[][] FrequenzverlaufGefittetEMS { get; }
		public double[][] FrequenzverlaufGefittetZMS { get; }
		public double[][] FrequenzverlaufGefittetDMS { get; }
		public double[][] FrequenzverlaufGefittetFinal { get; }
		public bool FittingSuccessful { get; private set; }

		public bool BodeDataAvailable { get; private set; }
		public bool BothSequences { get; private set; }

		public double InitialLoadSideVelocity
		{
			get
			{
				// Seed value for the velocity: 100 times UnitsPerMotorRevolution divided by 60,
				// e.g. 360 units per revolution give 600.
				return this.Sequence.UnitsPerMotorRevolution * 100.0 / 60.0;
			}
		}
		public double LowLimitOfLoadSideVelocity
		{
			get
			{
				// The limits are symmetric, 0.1 times MaxMotorSpeed converted with
				// UnitsPerMotorRevolution / 60; e.g. 360 units and a maximum of 3000 give -1800
				// and 1800.
				return -this.Sequence.UnitsPerMotorRevolution * 0.100 * this.Sequence.MaxMotorSpeed / 60.0;
			}
		}
		public double HighLimitOfLoadSideVelocity
		{
			get
			{
				return this.Sequence.UnitsPerMotorRevolution * 0.100 * this.Sequence.MaxMotorSpeed / 60.0;
			}
		}

		public string LoadSideVelocityText
		{
			get
			{
				return this.loadSideVelocityText;
			}
			set
			{
				try
				{
					double velocity = Convert.ToDouble(value);
					// Rounded to four decimals before clamping; e.g. 2500.123456 with limits of
					// ±1800 is stored as 1800 and formatted as "1800".
					velocity = Math.Round(velocity, 4);
					if (velocity < this.LowLimitOfLoadSideVelocity)
					{
						velocity = this.LowLimitOfLoadSideVelocity;
					}
					else if (velocity > this.HighLimitOfLoadSideVelocity)
					{
						velocity = this.HighLimitOfLoadSideVelocity;
					}
					this.loadSideVelocityText = velocity.ToString(CultureSettings.RegionalSettings);
					this.LoadSideVelocity = velocity;
				}
				catch
				{
					// The data was entered incorrect, but wrong data is already prevented, so nothing really to do here.
				}
				finally
				{
					// Raised in finally so that after a rejected entry bindings re-read and show
					// the kept value, and the motor speed and distance texts follow every accepted
					// velocity.
					this.OnPropertyChanged(nameof(this.LoadSideVelocityText));
					this.OnPropertyChanged(nameof(this.MotorSpeedText));
					this.OnPropertyChanged(nameof(this.MeasurementDistanceText));
				}
			}
		}
		public double LoadSideVelocity { get; private set; }
		public string MotorSpeedText
		{
			get
			{
				string result = string.Empty;
				try
				{
					// Motor speed = GearboxMount * velocity / UnitsPerMotorRevolution * 60; e.g. 1
					// * 600 / 360 * 60 = 100.
					double motorSpeedNumericalValue = this.Sequence.GearboxMount * this.LoadSideVelocity / this.Sequence.UnitsPerMotorRevolution * 60d;
					// Round the estimated Motor speed to an integer.
					motorSpeedNumericalValue = Math.Round(motorSpeedNumericalValue);
					result = motorSpeedNumericalValue.ToString(CultureSettings.RegionalSettings);
					// Side effect of reading this property: the rounded value becomes testDrz,
					// which the measurement writes to the device and later subtracts. Until this
					// getter has run once, testDrz is 0.
					testDrz = motorSpeedNumericalValue;
				}
				catch
				{
					// This exception is not relevant for now, since the measurement will fail later.
				}
				// On any exception the text is empty and testDrz keeps its previous value.
				return result;
			}
		}
		public string MeasurementDistanceText
		{
			get
			{
				double loadSideVelocity = this.LoadSideVelocity;
				// Distance = velocity times Duration, rounded to four decimals; e.g. 600 * 3 =
				// 1800 for a short single recording.
				double distanceNumericalValue = loadSideVelocity * this.Duration;
				distanceNumericalValue = Math.Round(distanceNumericalValue, 4);
				return distanceNumericalValue.ToString(CultureSettings.RegionalSettings);
			}
		}

		private double Duration
		{
			get
			{
				// 3 with the short oscilloscope, else 11; both sequences add 10, so a short scope
				// with both gives 13 and a long one 21.
				double result = 3.0;
				if (!this.Sequence.SmallOscilloscopeShortMfe)
				{
					result = 11.0;
				}
				if (this.MfeHighAndMfeLow)
				{
					result += 10.0;
				}
				return result;
			}
		}

		public bool MfeHighAndMfeLow
		{
			get
			{
				return this.mfeHighAndMfeLow;
			}
			set
			{
				// Guard so PropertyChanged fires only on a real change.
				if (this.mfeHighAndMfeLow == value)
				{
					return;
				}
				this.mfeHighAndMfeLow = value;
				OnPropertyChanged(nameof(this.MfeHighAndMfeLow));
			}
		}

		public StateAndProgress StatusAndProgress
		{
			get
			{
				return this.statusAndProgress;
			}
			set
			{
				// StateAndProgress is a class with no equality operator, so this compares
				// references and every newly constructed instance raises PropertyChanged, even
				// with the same status and percentage.
				if (this.statusAndProgress == value)
				{
					return;
				}
				this.statusAndProgress = value;
				OnPropertyChanged(nameof(this.StatusAndProgress));
			}
		}

		public MechanicalSystem MechanicalSystem { get; private set; }
		public NotchFilter NotchFilterAdjust1 { get; private set; }
		public NotchFilter NotchFilterAdjust2 { get; private set; }
		public double NotchFilterFreq1 { get; private set; }
		public double NotchFilterFreq2 { get; private set; }

		public override bool NavigateBackwardEnabled
		{
			get
			{
				// Backward navigation, skip, close, export, details and import all share one rule:
				// enabled only while no measurement or import is running.
				return this.StatusAndProgress.Status == Status.NotRunning;
			}
		}
		public override bool SkipAvailable
		{
			get
			{
				return true;
			}
		}
		public override bool SkipEnabled
		{
			get
			{
				return this.StatusAndProgress.Status == Status.NotRunning;
			}
		}
		public override bool NavigateForwardEnabled
		{
			get
			{
				// Forward also needs a successful result and an identified system; a NON_MECHANIK
				// fit sets UnknownMechanics with a failed result, so forward stays disabled then.
				return this.StatusAndProgress.Status == Status.NotRunning
					&& this.Result != null 
					&& this.Result.Value == ResultValue.Successful 
					&& this.MechanicalSystem != MechanicalSystem.None;
			}
		}
		public override bool CloseEnabled
		{
			get
			{
				return this.StatusAndProgress.Status == Status.NotRunning;
			}
		}

		public override bool ExportAvailable
		{
			get
			{
				// Only data measured in this session can be exported; Import sets imported, which
				// hides the export.
				return this.bodeMeasurementSuccessful && !this.imported;
			}
		}
		public override bool DetailsAvailable
		{
			get
			{
				return true;
			}
		}
		public override bool ExportEnabled
		{
			get
			{
				return this.StatusAndProgress.Status == Status.NotRunning;
			}
		}
		public override bool DetailsEnabled
		{
			get
			{
				return this.StatusAndProgress.Status == Status.NotRunning;
			}
		}

		public override bool ImportAvailable
		{
			get
			{
				return this.Sequence.ImportPermitted;
			}
		}
		public override bool ImportEnabled
		{
			get
			{
				return this.StatusAndProgress.Status == Status.NotRunning;
			}
		}

		//----------------------------------------------------------
		// Public Methods
		//----------------------------------------------------------

		public override void Activate()
		{
			base.Activate();
			if (!this.scalingAlreadyManaged)
			{
				// Scaling is read from the device only until it has succeeded once; a failed
				// attempt returns false and is retried on the next activation.
				this.scalingAlreadyManaged = this.GetScaling();
			}

			// The velocity is reseeded when nothing has been entered yet or the units per
			// revolution changed since the last seeding; the early return skips the range check
			// because the setter already clamps the seeded value.
			if (string.IsNullOrEmpty(this.LoadSideVelocityText) || (this.Sequence.UnitsPerMotorRevolution != this.unitsPerMotorRevolutionOld))
			{
				this.LoadSideVelocityText = this.InitialLoadSideVelocity.ToString(CultureSettings.RegionalSettings);
				this.unitsPerMotorRevolutionOld = this.Sequence.UnitsPerMotorRevolution;
				return;
			}
			else if (this.LoadSideVelocity < this.LowLimitOfLoadSideVelocity || this.LoadSideVelocity > this.HighLimitOfLoadSideVelocity)
			{
				// Reached when the units are unchanged but the stored velocity lies outside the
				// current limits, which happens when MaxMotorSpeed changed after the velocity was
				// entered.
				this.LoadSideVelocityText = this.InitialLoadSideVelocity.ToString(CultureSettings.RegionalSettings);
			}
		}

		internal override void RefreshResultWhenLeaving(Sequence.Navigation navigation)
		{
			// Only skipping changes the result; leaving forward or backward keeps it as it is.
			if (Sequence.Navigation.Skip != navigation)
			{
				return;
			}

			// A real result such as Failed or Successful survives a skip; only a missing or
			// Undefined result becomes Skipped.
			if (this.Result == null || this.Result.Value == ResultValue.Undefined)
			{
				this.Result = new StepResult(ResultValue.Skipped);
			}
		}

		public override Sequence.ExportSaveFileDialogInitialization GetExportInitialization()
		{
			// The suggested name embeds the current local time, so repeated exports do not
			// collide; the filter offers only .txt files.
			return new Sequence.ExportSaveFileDialogInitialization
			{
				SuggestedFileName = $"AnalysisMechanics_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
				Filter = "(*.txt)|*.txt"
			};
		}

		public override void Export(string targetFilePath)
		{
			// Opened for overwrite (append is false); the finally block flushes and closes it on
			// every path.
			StreamWriter sw = null;
			try
			{
				// Anzahl der zu speichernden Werte
				sw = new StreamWriter(targetFilePath, false);

				String typOsz;
				// Both time axes use the fast recording's length; the slow columns are indexed
				// with the same i when both sequences exist.
				int L_MFE = this.zeitverlaufHighMFE[0].Length;

				// Zeitvektoren für die Zeitverläufe
				double[] ZVHigh = new double[L_MFE];
				double[] ZVLow = new double[L_MFE];
				for (int i = 0; i < L_MFE; i++)
				{
					// Sample index times sample time in microseconds, scaled to seconds: i = 10
					// gives 0.000625 s on the fast axis and 0.02 s on the slow one.
					ZVHigh[i] = i * AnalysisOfMechanicsStep.sampleRateFast * 0.000001;
					ZVLow[i] = i * AnalysisOfMechanicsStep.sampleRateSlow * 0.000001;
				}

				// The tag written here is read back by Import, where "HFLFMFE" switches on the
				// two-recording layout.
				if (this.Sequence.SmallOscilloscopeShortMfe)
				{
					if (this.BothSequences)
					{
						typOsz = "HFLFMFE";
					}
					else
					{
						typOsz = "HFMFE";
					}
				}
				else
				{
					typOsz = "LONG_HFMFE";

				}
				// Import skips header lines by position according to this version number, so
				// adding, removing or reordering a line here shifts what Import reads for every
				// later field.
				sw.WriteLine("V07");
				sw.WriteLine("MechPlant");
				sw.WriteLine(typOsz);
                sw.WriteLine("N_rated [rpm] = {0}", this.Sequence.RatedSpeed);
				sw.WriteLine("M_rated [Nm] = {0}", this.Sequence.RatedTorque);
				// Excitation and offset are written as fixed 10 and 0, not read from the device.
				sw.WriteLine("M_excitation [%] = {0}", 10);
				sw.WriteLine("M_Offset [%] = {0}", 0);
				sw.WriteLine("SampleTime [µs] = {0}", AnalysisOfMechanicsStep.sampleRateFast);
				sw.WriteLine("Vp_Drz [Nm/rpm] = {0}", this.Sequence.VpDrz);
				sw.WriteLine("Tn_Drz [ms] = {0}", this.Sequence.TnDrz);
				sw.WriteLine("Tv_Drz [ms] = {0}", this.Sequence.TvDrz);
				sw.WriteLine("Tfilt_Drz [ms] = {0}", this.Sequence.TFilterDrz);
				sw.WriteLine("Vp_Cur [V/A] = {0}", this.Sequence.VpCur);
				sw.WriteLine("Tn_Cur [ms] = {0}", this.Sequence.TnCur);
				sw.WriteLine("Vp_Pos [1/s] = {0}", this.Sequence.VpPos);
				sw.WriteLine("ChopFrequency = " + this.Sequence.FChop);
				sw.WriteLine("SW-Version = " + this.Sequence.SwVersion);
				sw.WriteLine("SampleTime2 [µs] = {0}", AnalysisOfMechanicsStep.sampleRateSlow);
				// Time constants kept in seconds are written in microseconds with one decimal;
				// Import multiplies them back by 1E-06.
				sw.WriteLine("Stromreg. Ttot [µs] = {0:F1}", this.Sequence.FittingResult.Tsi * 1000000);
				sw.WriteLine("Stromreg. T1 [µs] = {0:F1}", this.Sequence.FittingResult.T1 * 1000000);
				sw.WriteLine("Stromreg. T2 [µs] = {0:F1}", this.Sequence.FittingResult.T2 * 1000000);
				sw.WriteLine("J-Motor [kg m^2] = {0}", this.Sequence.InertiaMotor);
				sw.WriteLine("I_rated [A] = {0:F1}", this.Sequence.RatedCurrent);
				sw.WriteLine("Iq_rated [A] = {0:F3}", this.Sequence.RatedCurrent4Torque);
				// Th is written in milliseconds; Import skips this line.
				sw.WriteLine("Th [ms] = {0:F1}", this.Sequence.FittingResult.Th * 1000);
				sw.WriteLine("Streckentyp = {0}", this.Sequence.FittingResult.Typ);
				sw.WriteLine("Erste Resonanzfrequenz [Hz] = {0:F3}", this.Sequence.FittingResult.Resonanz.Freq_max1);
				sw.WriteLine("Zweite Resonanzfrequenz [Hz] = {0:F3}", this.Sequence.FittingResult.Resonanz.Freq_max2);
				sw.WriteLine("Erste Anti-Resonanzfrequenz [Hz] = {0:F3}", this.Sequence.FittingResult.Resonanz.Freq_min1);
				sw.WriteLine("Zweite Anti-Resonanzfrequenz [Hz] = {0:F3}", this.Sequence.FittingResult.Resonanz.Freq_min2);
				sw.WriteLine("Drehzahlreg. Ttot [µs] = {0:F1}", this.Sequence.DrzTot * 1000000);
				sw.WriteLine("Drehzahlreg. T1 [µs] = {0:F1}", this.Sequence.DrzT1 * 1000000);
				sw.WriteLine("Drehzahlreg. T2 [µs] = {0:F1}", this.Sequence.DrzT2 * 1000000);
				sw.WriteLine("VpAdaptFchop = {0:F3}", this.Sequence.VpAdaptFchop);
				sw.WriteLine("--------------------------------------------------------------------------------------------");

				// Bode block: a count line, then one tab-separated row per point with frequency,
				// gain and phase in that order; Import splits each row into these three values.
				int L_Bode = this.FrequenzverlaufGemessenSumme[0].Length;
				sw.WriteLine("{0}", L_Bode);
				for (int i = 0; i < L_Bode; i++)
				{
					sw.WriteLine("{0,12:F7}\t{1,12:F7}\t{2,12:F7}",
						this.FrequenzverlaufGemessenSumme[0][i],
						this.FrequenzverlaufGemessenSumme[1][i],
						this.FrequenzverlaufGemessenSumme[2][i]);
				}
				sw.WriteLine("--------------------------------------------------------------------------------------------");

				// Without a fast recording the scope block is just a zero count and a note line.
				if (this.zeitverlaufHighMFE[0] == null)
				{
					L_Bode = 0;
					sw.WriteLine("{0}", L_Bode);
					sw.WriteLine("No data available.\n");
				}
				else
				{
					L_Bode = this.zeitverlaufHighMFE[0].Length;
					sw.WriteLine("{0}", L_Bode);

					// Single-recording layout has four columns: time, channel [1], time, channel
					// [0]. Import reads columns 1 and 3 into [1] and [0], so channels keep their
					// slots across a round trip.
					if (!this.BothSequences || !this.Sequence.SmallOscilloscopeShortMfe)
					{
						for (int i = 0; i < L_Bode; i++)
						{
							sw.WriteLine("{0,9:F7}\t{1,13:F0}\t{2,9:F7}\t{3,13:F0}",
								ZVHigh[i],
								this.zeitverlaufHighMFE[1][i],
								ZVHigh[i],
								this.zeitverlaufHighMFE[0][i]);
						}
					}
					else
					{
						// Both-sequence layout appends the slow recording in the same pattern;
						// Import reads its columns 5 and 7.
						for (int i = 0; i < L_Bode; i++)
						{
							sw.WriteLine("{0,9:F7}\t{1,13:F0}\t{2,9:F7}\t{3,13:F0}\t{4,9:F7}\t{5,13:F0}\t{6,9:F7}\t{7,13:F0}",
								ZVHigh[i],
								this.zeitverlaufHighMFE[1][i],
								ZVHigh[i],
								this.zeitverlaufHighMFE[0][i],
								ZVLow[i],
								this.zeitverlaufLowMFE[1][i],
								ZVLow[i],
								this.zeitverlaufLowMFE[0][i]);
						}
					}
				}
			}
			finally
			{
				// Exceptions while writing are not caught here; they reach the caller after the
				// writer has been flushed and closed.
				if (sw != null)
				{
					sw.Flush();
					sw.Close();
				}
			}
		}

		public override void Import(string sourceFilePath, AnnounceImportDeveloperMessage announceImportDeveloperMessage)
		{
			StreamReader sr = null;
			// Same tab delimiter Export writes between columns.
			char[] delimiters = new char[] { '\t' };
			// After the header pass, i is 0 to l_fast - 1 on bode rows, l_fast on the separator,
			// l_fast + 1 on the scope length line; scope rows are then counted separately by l.
			int i = -1;		// Zähler für den Einlesevorgang, inkrementiert in der while-Schleife

			// Zähler für den Einlesevorgang der Zeitverläufe
			int l = 0;
			// Länge des schnellen Bode Diagramms
			int l_fast = 0;
			// Anzahl der Werte, die aus dem zweiten Oszi ergänzt werden
			int l_zv_unter = 0;

			// mechanische Zeitkonstante des Motors
			double motorTimeConstant = 0.0;
			// Scalierungsfaktor für die Drehzahl
			double scaleSpeed2rpm = 1.0;

			try
			{
				// Running state disables navigation, export and import while the file is read and
				// fitted.
				this.StatusAndProgress = new StateAndProgress(Status.Running);

				sr = new StreamReader(sourceFilePath, false);

				while (sr.EndOfStream == false)
				{
					string line = sr.ReadLine();
					// The counts cap the number of pieces: with 1 the whole line is kept as
					// element 0, bode rows need 3 and scope rows up to 8. All three splits run for
					// every line; i decides which is used.
					string[] csvValues = line.Split(delimiters, 1);
					string[] bodeValues = line.Split(delimiters, 3);
					string[] scopeValues = line.Split(delimiters, 20);

					if (i == -1)	// erster Wert einlesen
					{
						// Versioned files start with 'V' and a number; unversioned ones start
						// directly with the bode length. An empty first line throws here and ends
						// in the catch as InternalFault.
						if (line[0] == 'V')
						{
							line = line.Substring(1);
							int vKennung = Convert.ToInt32(line);		// Fileformat des Folgenden wird per Version bestimmt

							line = sr.ReadLine();
							// A second line other than "MechPlant" aborts without touching Result;
							// the finally block still closes the reader and resets the status.
							if (line != "MechPlant")
							{
								sr.Close();
								if (announceImportDeveloperMessage != null)
								{
									announceImportDeveloperMessage("Invalid file!");
								}
								return;
							}
							line = sr.ReadLine();
							string typOsz = line;
							line = sr.ReadLine();
							// Rated speed and torque are the only values taken from the first
							// header lines; both feed the two scaling ratios below.
							double rated_Speed = this.ExtractDoubleValue(line);
							// omegaRated = 2π * rated speed / 60, e.g. 3000 gives 314.16.
							double omegaRated = 2 * Math.PI * rated_Speed / 60.0;
							line = sr.ReadLine();
							double rated_Torque = this.ExtractDoubleValue(line);
							// Ratio of rated torque to omegaRated, e.g. 10 / 314.16 = 0.0318; the
							// same ratio Analysis passes to WriteSimParameterValues as
							// normToNmsRpm.
							scaleSpeed2rpm = rated_Torque / omegaRated;

							line = sr.ReadLine();	// "M_excitation [%]"
							line = sr.ReadLine();	// "M_Offset [%]"
							line = sr.ReadLine();	// "SampleTime [µs]"
							line = sr.ReadLine();	// "Vp_Drz [Nm/rpm]"
							line = sr.ReadLine();	// "Tn_Drz [ms]"
							line = sr.ReadLine();	// "Tv_Drz [ms]"
							line = sr.ReadLine();	// "Tfilt_Drz [ms]"
							line = sr.ReadLine();	// "Vp_Cur [V/A]"
							line = sr.ReadLine();	// "Tn_Cur [ms]"
							line = sr.ReadLine();	// "Vp_Pos [1/s]"
							line = sr.ReadLine();	// "ChopFrequency"
							// Lines added in later versions are skipped only when the file's
							// version includes them; a version 1 file has 11 lines here between
							// the torque line and the separator.
							if (vKennung >= 2)
							{
								line = sr.ReadLine();	// "SW-Version"
							}
							if (vKennung >= 3)
							{
								line = sr.ReadLine();	// "SampleTime2 [µs]"
							}
							if (vKennung >= 4)
							{
								// From version 4 on, the three time constants overwrite
								// Sequence.FittingResult (converted back to seconds), and all
								// three models in FitBodeMechanics use them.
								line = sr.ReadLine();	// Tsi
								this.Sequence.FittingResult.Tsi = 1E-06 * this.ExtractDoubleValue(line);
								line = sr.ReadLine();	// T1
								this.Sequence.FittingResult.T1 = 1E-06 * this.ExtractDoubleValue(line);
								line = sr.ReadLine();	// T2
								this.Sequence.FittingResult.T2 = 1E-06 * this.ExtractDoubleValue(line);
								line = sr.ReadLine();	// Motorträgheit
								// Inertia * omegaRated / rated torque, the same quantity Analysis
								// derives from the Sequence. Files below version 4 leave it 0,
								// which turns off the Th/TM check in the two-mass fit and makes
								// the one-mass split give TL = Th.
								motorTimeConstant = this.ExtractDoubleValue(line) * omegaRated / rated_Torque;
								line = sr.ReadLine();	// Nennstrom
								line = sr.ReadLine();	// Drehmomentbildender Nennstrom
							}
							if (vKennung >= 5)
							{
								line = sr.ReadLine();	// Th
								line = sr.ReadLine();	// Streckentyp
								line = sr.ReadLine();	// Erste Resonanzfrequenz
							}
							if (vKennung >= 6)
							{
								line = sr.ReadLine();	// Zweite Resonanzfrequenz
								line = sr.ReadLine();	// Erste Anti-Resonanzfrequenz
								line = sr.ReadLine();	// Zweite Anti-Resonanzfrequenz
								line = sr.ReadLine();	// Drehzahlreg. Ttot
								line = sr.ReadLine();	// Drehzahlreg. T1
								line = sr.ReadLine();	// Drehzahlreg. T2
							}
							if (vKennung >= 7)
							{
								line = sr.ReadLine();	// VpAdaptFchop
							}
							line = sr.ReadLine();	// Trennlinie
							line = sr.ReadLine();		// Länge des Bodediagramms
							csvValues = line.Split(delimiters, 1);
							// Because the split count is 1, csvValues[0] is the whole line.
							l_fast = Convert.ToInt32(csvValues[0]);	// l_fast ist die absolute Länge des MFE Bodediagramms

							// More than 256 points, or the explicit two-recording tag, means the
							// file holds both sequences.
							if ((l_fast > 256) || (typOsz == "HFLFMFE"))
							{
								this.BothSequences = true;
							}
							else
							{
								this.BothSequences = false;
							}
						}
						else          // wenn Fileversion-Kennung fehlt, dann letzten Wert schon eingelesen
						{
							// Unversioned files are single-recording; the line already read is the
							// bode length.
							this.BothSequences = false;
							l_fast = Convert.ToInt32(csvValues[0]);		// schon eingelesen, dann auswerten
						}

						// With sampleRateFast at 62.5 the high curve always gets 256 points, as
						// does the low curve below with sampleRateSlow at 2000.
						this.FrequenzverlaufGemessenHigh[0] = new double[AnalysisOfMechanicsStep.sampleRateFast == 62.5d ? 256 : 1024];
						this.FrequenzverlaufGemessenHigh[2] = new double[AnalysisOfMechanicsStep.sampleRateFast == 62.5d ? 256 : 1024]; //Gesamtwinkel;
						this.FrequenzverlaufGemessenHigh[1] = new double[AnalysisOfMechanicsStep.sampleRateFast == 62.5d ? 256 : 1024]; //Gesamtverstärkung

						if (this.BothSequences == true)          // alternative Erstauswertung
						{
							this.FrequenzverlaufGemessenLow[0] = new double[AnalysisOfMechanicsStep.sampleRateSlow == 2000 ? 256 : 1024];
							this.FrequenzverlaufGemessenLow[2] = new double[AnalysisOfMechanicsStep.sampleRateSlow == 2000 ? 256 : 1024]; //Gesamtwinkel;
							this.FrequenzverlaufGemessenLow[1] = new double[AnalysisOfMechanicsStep.sampleRateSlow == 2000 ? 256 : 1024]; //Gesamtverstärkung
							// Count of high-curve slots the separator row later fills from thinned
							// merged data: 512 - l_fast, e.g. 504 points give 8.
							l_zv_unter = (AnalysisOfMechanicsStep.sampleRateFast == 62.5d ? 512 : 2048) - l_fast;
						}
						// The merged curve gets exactly the file's point count; its length also
						// positions the separator and scope-length rows.
						this.FrequenzverlaufGemessenSumme[2] = new double[l_fast]; //Gesamtwinkel;
						this.FrequenzverlaufGemessenSumme[1] = new double[l_fast]; //Gesamtverstärkung
						this.FrequenzverlaufGemessenSumme[0] = new double[l_fast];
					}
					else if (i < l_fast)	// lese die absoluten Werte für die variable Länge des MFE ein
					{
						this.FrequenzverlaufGemessenSumme[0][i] = this.ExtractDoubleValue(bodeValues[0]);
						this.FrequenzverlaufGemessenSumme[1][i] = this.ExtractDoubleValue(bodeValues[1]);
						this.FrequenzverlaufGemessenSumme[2][i] = this.ExtractDoubleValue(bodeValues[2]);
						if (BothSequences)    // alternative Erstauswertung
						{
							// With both sequences the first 256 rows form the low curve, and rows
							// from 256 - l_zv_unter on fill the high curve from index 0; with
							// l_zv_unter = 8, row 248 goes to High[0] and row 503 to High[255].
							if (i < 256)
							{
								this.FrequenzverlaufGemessenLow[0][i] = this.FrequenzverlaufGemessenSumme[0][i];
								this.FrequenzverlaufGemessenLow[1][i] = this.FrequenzverlaufGemessenSumme[1][i];
								this.FrequenzverlaufGemessenLow[2][i] = this.FrequenzverlaufGemessenSumme[2][i];
							}
							if (i >= (256 - l_zv_unter))
							{
								this.FrequenzverlaufGemessenHigh[0][i - 256 + l_zv_unter] = this.FrequenzverlaufGemessenSumme[0][i];
								this.FrequenzverlaufGemessenHigh[1][i - 256 + l_zv_unter] = this.FrequenzverlaufGemessenSumme[1][i];
								this.FrequenzverlaufGemessenHigh[2][i - 256 + l_zv_unter] = this.FrequenzverlaufGemessenSumme[2][i];
							}
						}
						else
						{
							this.FrequenzverlaufGemessenHigh[0][i] = this.FrequenzverlaufGemessenSumme[0][i];
							this.FrequenzverlaufGemessenHigh[1][i] = this.FrequenzverlaufGemessenSumme[1][i];
							this.FrequenzverlaufGemessenHigh[2][i] = this.FrequenzverlaufGemessenSumme[2][i];
						}
					}
					else if (i == this.FrequenzverlaufGemessenSumme[0].Length)		// lese letzten Wert des MFE vorzeitig ein
					{
						// At the separator row, the first l_zv_unter high slots are overwritten
						// with every 32nd merged point, k = 31, 63, ..., 255 for l_zv_unter = 8.
						if (BothSequences == true)	// alternative Erstauswertung
						{
							for (int j = 0; j < l_zv_unter; j++)
							{
								int k = (j + 1) * 32 - 1;
								this.FrequenzverlaufGemessenHigh[0][j] = this.FrequenzverlaufGemessenSumme[0][k];
								this.FrequenzverlaufGemessenHigh[1][j] = this.FrequenzverlaufGemessenSumme[1][k];
								this.FrequenzverlaufGemessenHigh[2][j] = this.FrequenzverlaufGemessenSumme[2][k];
							}
						}
					}
					else if (i == this.FrequenzverlaufGemessenSumme[0].Length + 1)	// lese Länge der Zus.setzung Scopezeitverläufe
					{
						// Every scope channel, including the third, is allocated at the length the
						// file states; each row then fills index l.
						int l_zv = Convert.ToInt32(csvValues[0]);
						this.zeitverlaufHighMFE[0] = new double[l_zv];
						this.zeitverlaufHighMFE[1] = new double[l_zv];
						this.zeitverlaufHighMFE[2] = new double[l_zv];

						if (BothSequences == true)
						{
							this.zeitverlaufLowMFE[0] = new double[l_zv];
							this.zeitverlaufLowMFE[1] = new double[l_zv];
							this.zeitverlaufLowMFE[2] = new double[l_zv];
						}
					}
					else
					{
						if (BothSequences == true)
						{
							// Columns 1 and 3 go to [1] and [0], matching how Export laid out the
							// fast recording; columns 5 and 7 hold the slow one.
							this.zeitverlaufHighMFE[1][l] = this.ExtractDoubleValue(scopeValues[1]);
							this.zeitverlaufHighMFE[0][l] = this.ExtractDoubleValue(scopeValues[3]);
							this.zeitverlaufHighMFE[2][l] = 1.0;    // zulässige Scopezeiten, da letztes Oszi
							this.zeitverlaufLowMFE[1][l] = this.ExtractDoubleValue(scopeValues[5]);
							this.zeitverlaufLowMFE[0][l] = this.ExtractDoubleValue(scopeValues[7]);
							this.zeitverlaufLowMFE[2][l] = 1.0;     // zulässige Scopezeiten, da letztes Oszi
						}
						else
						{
							this.zeitverlaufHighMFE[1][l] = this.ExtractDoubleValue(scopeValues[1]);
							this.zeitverlaufHighMFE[0][l] = this.ExtractDoubleValue(scopeValues[3]);
							this.zeitverlaufHighMFE[2][l] = 1.0;    // zulässige Scopezeiten, da letztes Oszi
						}
						l++;
					}
					i++;
				}

				// After the whole file is read, the same fitting path as a live measurement runs,
				// with the file's motor time constant as TM.
				this.BodeDataAvailable = true;
				this.bodeMeasurementSuccessful = true;

				CommissioningSequence.Tools.FittingResult fit = this.FitBodeMechanics(motorTimeConstant);
				this.FittingSuccessful = fit.Converged;

				if (this.FittingSuccessful)
				{
					// A successful fit of imported data also writes notch filter and simulation
					// parameters to the connected device.
					this.SetNotchFilter();
					Write(IndexId2945Sub0, 400);		// es wird immer von 400Hz ausgegangen
					Write(IndexId2943Sub0, (object)0);

					if (this.Sequence.SimParameterExists)
					{
						this.WriteSimParameterValues(scaleSpeed2rpm);
					}

					switch (fit.Typ)
					{
						case FitErgebnis.NON_MECHANIK:
							this.MechanicalSystem = MechanicalSystem.UnknownMechanics;
							this.Result = new StepResult(ResultValue.Failed, PredefinedError.InternalFault);
							break;
						case FitErgebnis.EMS:
							this.MechanicalSystem = MechanicalSystem.OneMassSystem;
							this.Result = new StepResult(ResultValue.Successful);
							break;
						case FitErgebnis.ZMS:
							this.MechanicalSystem = MechanicalSystem.TwoMassSystem;
							this.Result = new StepResult(ResultValue.Successful);
							break;
						case FitErgebnis.DMS:
							this.MechanicalSystem = MechanicalSystem.ThreeMassSystem;
							this.Result = new StepResult(ResultValue.Successful);
							break;
					}
				}
				else
				{
					this.Result = new StepResult(ResultValue.Failed, PredefinedError.ParameterFittingNotSuccessful);
				}

				// Set only when the import reached the end without an exception; it hides the
				// export.
				this.imported = true;
			}
			catch (Exception e)
			{
				// Any read or conversion error fails the step with InternalFault; arrays already
				// filled stay as they are.
				this.Result = new StepResult(ResultValue.Failed, PredefinedError.InternalFault);
				this.Log?.Create().Level(LogLevel.Warning).Text(e.Message).Write();
			}
			finally
			{
				if (sr != null)
					sr.Close();
				// Runs even after the early return for an invalid file, so the step never stays in
				// Running.
				this.StatusAndProgress = new StateAndProgress(Status.NotRunning);
			}
		}

		public void StartAnalysis(CancellationToken cancellationToken)
		{
			// Progress is constructed here, before Task.Run, so it captures the caller's
			// synchronization context and reports from the worker are posted there.
			Progress<StateAndProgress> progress = new Progress<StateAndProgress>((reportedStatusAndProgress) =>
			{
				// This is important, but this way, it's executed in the UI-Thread context, which is not the "Analysis"-Thread.
				this.StatusAndProgress = reportedStatusAndProgress;
			});
			// Fire and forget: the task is not returned, so completion is seen only through
			// StatusAndProgress and Result. The token passed to Task.Run only stops a task that
			// has not started; afterwards only the polling loops check it.
			Task.Run(() => this.Analysis(progress, cancellationToken), cancellationToken);
			return;
		}

		//----------------------------------------------------------
		// Private Methods
		//----------------------------------------------------------

		private void Analysis(IProgress<StateAndProgress> progress, CancellationToken cancellationToken)
		{
			// Stays NON_MECHANIK when no fit runs, i.e. when the measurement fails.
			FittingResult fit = new CommissioningSequence.Tools.FittingResult() { Typ = FitErgebnis.NON_MECHANIK };

			try
			{
				// NotInitialized marks a run in progress; it is replaced by a final result on
				// every path.
				this.Result = new StepResult(ResultValue.NotInitialized);
				if (progress != null)
				{
					progress.Report(new StateAndProgress(Status.Running));
				}

				// first, check whether OSZ or simulation is used
				this.simActivated = this.Sequence.SimParameterExists;
				if (this.Sequence.SimParameterExists)
				{
					// With simulation parameters present, a switch value above zero marks
					// simulation as active, which swaps the scope's speed symbol.
					IResult<IParameterResult> simOnOff = this.Read(IndexId2923Sub1);
                    this.simActivated = System.Convert.ToInt32(simOnOff.ResultObject.ParameterValue.Value) > 0;
				}

				// Scope setup, both recordings and the Fourier step; any error object returned
				// here becomes the failure reason below.
				IResult result = this.MeasureBodeData(progress, cancellationToken);
				this.bodeMeasurementSuccessful = !result.HasError;

				// The ratio passed as TM is InertiaMotor * omegaRated / RatedTorque; e.g. 0.001 *
				// 314.16 / 10 = 0.0314.
				double omegaRated = 2 * Math.PI * this.Sequence.RatedSpeed / 60.0;
				double scaleSpeed2rpm = this.Sequence.InertiaMotor * omegaRated / this.Sequence.RatedTorque;

				if (this.bodeMeasurementSuccessful)
				{
					// Fitting runs only on a clean measurement; FittingSuccessful keeps its
					// earlier value otherwise, but Result below still reports the measurement
					// error.
					fit = this.FitBodeMechanics(scaleSpeed2rpm);
					this.FittingSuccessful = fit.Converged;
				}

				if (progress != null)
				{
					progress.Report(new StateAndProgress(Status.Calculating, 100));
				}

				// Holds the 100% calculating state for half a second before results are written.
				Thread.Sleep(500);

				// Device writes happen only when both the measurement and the fit succeeded.
				if (this.bodeMeasurementSuccessful && this.FittingSuccessful)
				{
					this.SetNotchFilter();
					Write(IndexId2945Sub0, 400);		// es wird immer von 400Hz ausgegangen
					Write(IndexId2943Sub0, (object)0);

					// write results in Sim Dialog
					if (this.Sequence.SimParameterExists && !this.simActivated)
					{
						// convert normated values to dialog scaling
						double normToNmsRpm = this.Sequence.RatedTorque / omegaRated;
						// The inverse ratio of the one above, RatedTorque / omegaRated, e.g. 10 /
						// 314.16 = 0.0318; written only while simulation is not active.
						this.WriteSimParameterValues(normToNmsRpm);
					}

					// check whether a system was identified
					switch (fit.Typ)
					{
						case FitErgebnis.NON_MECHANIK:
							this.MechanicalSystem = MechanicalSystem.UnknownMechanics;
							this.Result = new StepResult(ResultValue.Failed, PredefinedError.InternalFault);
							break;
						case FitErgebnis.EMS:
							this.MechanicalSystem = MechanicalSystem.OneMassSystem;
							this.Result = new StepResult(ResultValue.Successful);
							break;
						case FitErgebnis.ZMS:
							this.MechanicalSystem = MechanicalSystem.TwoMassSystem;
							this.Result = new StepResult(ResultValue.Successful);
							break;
						case FitErgebnis.DMS:
							this.MechanicalSystem = MechanicalSystem.ThreeMassSystem;
							this.Result = new StepResult(ResultValue.Successful);
							break;
						// Any other fit type fails without an error code and leaves
						// MechanicalSystem unchanged.
						case FitErgebnis.All:
						default:
							this.Result = new StepResult(ResultValue.Failed);
							break;
					}
				}
				else
				{
					if (this.bodeMeasurementSuccessful == false)
					{
						this.Result = new StepResult(ResultValue.Failed, result.ErrorObject);
					}
					else
					{
						// OSZ was OK, then it failed
						this.Result = new StepResult(ResultValue.Failed, PredefinedError.ParameterFittingNotSuccessful);
					}
				}

				// A live measurement clears the import flag, so Export is offered again if the
				// recording succeeded.
				this.imported = false;
			}
			catch (Exception exc)
			{
				// Any exception, including one from device access, ends as InternalFault with an
				// error log entry.
				this.Result = new StepResult(ResultValue.Failed, PredefinedError.InternalFault);
				this.Log?.Create().Level(LogLevel.Error).Text(exc.Message).Write();
			}
			finally
			{
				if (progress != null)
				{
					// The final NotRunning report is sent on every path, re-enabling navigation.
					progress.Report(new StateAndProgress(Status.NotRunning));
				}
			}
		}

		private bool GetScaling()
		{
			// get the current controller settings for a rough estimate of the scaling factors
			// normalization base values (torque and current) management when loading the controller parameters

			IResult<IParameterResult> controlOperationMode = this.Read(IndexId2C00Sub0);
			if (controlOperationMode.HasError)
			{
				this.Log?.Create().Level(LogLevel.Error).Text("Getting control mode was not successful.").Write();
				return false;
			}
			// The mode is taken from DeviceValue, the magnetization current below from Value.
			int operationMode = Convert.ToInt32(controlOperationMode.ResultObject.ParameterValue.DeviceValue);

			double idRated;
			// Mode 1 takes the currents unchanged; otherwise the magnetization current is removed
			// in quadrature: rated 10 and magnetization 6 give sqrt(100 - 36) = 8.
			if (operationMode == 1)
			{
				this.Sequence.RatedCurrent4Torque = this.Sequence.RatedCurrent;
				idRated = this.Sequence.MaxCurrentDevice;
			}
			else
			{
				IResult<IParameterResult> magnetizationCurrent = this.Read(IndexId2C02Sub3);
				if (magnetizationCurrent.HasError)
				{
					this.Log?.Create().Level(LogLevel.Error).Text("Getting magnetization current was not successful.").Write();
					return false;
				}
				double magnetizationCurrentValue = Convert.ToDouble(magnetizationCurrent.ResultObject.ParameterValue.Value);

				// Both the torque-producing rated current and idRated lose the same magnetization
				// share; e.g. a device maximum of 20 gives sqrt(400 - 36) = 19.08.
				this.Sequence.RatedCurrent4Torque = Math.Sqrt(this.Sequence.RatedCurrent * this.Sequence.RatedCurrent - magnetizationCurrentValue * magnetizationCurrentValue);
				idRated = Math.Sqrt(this.Sequence.MaxCurrentDevice * this.Sequence.MaxCurrentDevice - magnetizationCurrentValue * magnetizationCurrentValue);
			}

			// Scale2Torque = RatedTorque * idRated / RatedCurrent4Torque / 2^30; with 10, 19.08
			// and 8 this is 23.85 / 2^30.
			this.Sequence.Scale2Torque = this.Sequence.RatedTorque * idRated / this.Sequence.RatedCurrent4Torque / Math.Pow(2, 30);
			// if there is a brake, this is removed here
			this.Sequence.InertiaBrake = 0.0;

			// True only when every read succeeded, which stops Activate from calling this again.
			return true;
		}

		private IResult MeasureBodeData(IProgress<StateAndProgress> progress, CancellationToken cancellationToken)
		{
			// Read and parameterize OSZi
			IResult result = this.ParameterizeBodeOscilloscope();
			if (result.HasError)
			{
				// The error object is cast to a nullable enum; any object that is not a
				// PredefinedError becomes null and takes the default branch.
				switch (result.ErrorObject as PredefinedError?)
				{
					case PredefinedError.CommunicationFault:
						this.Log?.Create().Level(LogLevel.Error).Text("Access to parameters not possible.").Write();
						break;
					case PredefinedError.OscilloscopeInUse:
						this.Log?.Create().Level(LogLevel.Error).Text("Scope in use. No further action.").Write();
						break;
					case PredefinedError.UnknownVariable:
						this.Log?.Create().Level(LogLevel.Error).Text("Variable unknown.").Write();
						break;
					default:
						this.Log?.Create().Level(LogLevel.Error).Text("Internal fault.").Write();
						break;
				}

				return result;
			}

			// Oszi ist bereitgestellt, min. Sampletime und Pkt. pro Zeitverlauf eingestellt
			result = this.GetBodeTimeCourse(progress, cancellationToken, this.MfeHighAndMfeLow);
			// MfeHighAndMfeLow is read separately for the recording and for the Fourier step, so
			// changing it during a run can make them disagree.
			if (result.HasError)
			{
				return result;
			}

			//compute Bode data from recorded scope data
			if (!this.CalculateBodeFFT(this.MfeHighAndMfeLow))
			{
				// A false return maps to InternalFault; exceptions thrown inside reach the catch
				// in Analysis.
				return new Lanrovel.Engineering.Result(PredefinedError.InternalFault);
			}

			// BothSequences is updated only after both steps succeeded, so a failed run keeps the
			// value of the previous measurement or import.
			this.BothSequences = this.MfeHighAndMfeLow;
			return new Lanrovel.Engineering.Result();
		}

		private IResult ParameterizeBodeOscilloscope()
		{
			// All three real symbols are required; a missing one fails with UnknownVariable before
			// anything is written to the device.
			IResult<int> offsetTorqueSetPoint = this.Sequence.GetOscilloscopeSymbolOffset("A.pmtask04->s32_TorqueSetPoint");
			if (offsetTorqueSetPoint.HasError)
			{
				return new Lanrovel.Engineering.Result(PredefinedError.UnknownVariable);
			}
			int offsetTorqueValue = offsetTorqueSetPoint.ResultObject;

			IResult<int> offsetSpeed = this.Sequence.GetOscilloscopeSymbolOffset("A.pmtask16->s32_n_ist_fb");
			if (offsetSpeed.HasError)
			{
				return new Lanrovel.Engineering.Result(PredefinedError.UnknownVariable);
			}
			int offsetSpeedValue = offsetSpeed.ResultObject;

			// The simulated speed symbol is always looked up but used only when simulation is
			// active and the lookup succeeded.
			IResult<int> offsetSpeedSim = this.Sequence.GetOscilloscopeSymbolOffset("A.pmtask16->SimMachineState.s32_n");
			if (simActivated && !offsetSpeedSim.HasError)
			{
				offsetSpeedValue = offsetSpeedSim.ResultObject;
			}

			IResult<int> offsetExcitationSignal = this.Sequence.GetOscilloscopeSymbolOffset("A.pmtask04->s32_mfe_trigger");
			if (offsetExcitationSignal.HasError)
			{
				return new Lanrovel.Engineering.Result(PredefinedError.UnknownVariable);
			}
			int offsetExcitationSignalValue = offsetExcitationSignal.ResultObject;

			int main = 1;
			int no = 1;

			int triggerChannel = 0;	// immer ohne Trigger
			int sampleTime = 3;
			int numberPoints = 1;
			// The status is read before any write; only its low four bits count, and values 2 and
			// 6 mean the scope is in use.
			IResult<IParameterResult> param = this.Read(IndexId2616Sub0);
			if (param.HasError)
			{
				return new Lanrovel.Engineering.Result(PredefinedError.CommunicationFault);
			}
			int signalingByte = Convert.ToInt32(param.ResultObject.ParameterValue.DeviceValue);
			signalingByte = signalingByte & 0x0f;		// shorten to min necessary register

			if ((signalingByte == 2) || (signalingByte == 6))
			{
				return new Lanrovel.Engineering.Result(PredefinedError.OscilloscopeInUse);
			}

			// The writes below are not checked for errors; this method reports success once the
			// status check has passed.
			this.Write(IndexId2605Sub0, 62500.0);			// Sample Time
			this.Write(IndexId2606Sub0, this.Sequence.MaximalOszSamples);			// Anzahl der Werte Oszi pro Zeitverlauf

			this.Write(IndexId2613Sub2, numberPoints);	// Anzahl von Werten Kanal 2, 1 erzwingen
			this.Write(IndexId2613Sub3, numberPoints);	// Anzahl von Werten Kanal 3, 1 erzwingen
			this.Write(IndexId2613Sub4, numberPoints);	// Anzahl von Werten Kanal 4, 1 erzwingen
			this.Write(IndexId2609Sub2, offsetTorqueValue);   // Kanal 2 ist Momenten-Offset
			this.Write(IndexId2609Sub3, offsetSpeedValue);	// Kanal 3 ist Drehzahl
			this.Write(IndexId2609Sub4, offsetExcitationSignalValue); // Kanal 4 ist das Anregungssignal
			this.Write(IndexId2607Sub0, sampleTime);		// Sampletime
			this.Write(IndexId2610Sub0, main);              // Trigger-Parameter

			this.Write(IndexId2611Sub0, triggerChannel);	// Trigger-Kanal
			this.Write(IndexId2612Sub1, no);		// Trigger-Typ
			this.Write(IndexId2612Sub2, 0);		// Trigger-Pretrigger

			return new Lanrovel.Engineering.Result();
		}

		private IResult GetBodeTimeCourse(IProgress<StateAndProgress> progress, CancellationToken cancellationToken, bool LowAndHigh)
		{
			// Nothing is read or written before this check; an active controller ends the method
			// with DeviceNotInRightState.
			if (!this.ControllerIsInhibited())
			{
				this.Log?.Create().Level(LogLevel.Error).Text("Device seems to be in use. Processing will not continue.").Write();
				return new Lanrovel.Engineering.Result(PredefinedError.DeviceNotInRightState);
			}

			bool errFaultStop;

			// Every parameter changed further down is read first, so the end of the method can
			// write the original values back.
			IResult<IParameterResult> trqLimMotMode = this.Read(IndexId2824Sub0);
			IResult<IParameterResult> trqLimGenMode = this.Read(IndexId2825Sub0);
			IResult<IParameterResult> chNPTM = this.Read(IndexId2837Sub5);
			IResult<IParameterResult> chNPTONoise = this.Read(IndexId2837Sub1);
			IResult<IParameterResult> chNPTOSetpoint = this.Read(IndexId2837Sub2);
			IResult<IParameterResult> chNPTODrz = this.Read(IndexId2837Sub6);
			IResult<IParameterResult> trqMax1 = this.Read(IndexId60E0Sub0);
			IResult<IParameterResult> trqMax2 = this.Read(IndexId60E1Sub0);
			IResult<IParameterResult> simValues = this.Read(IndexId2943Sub0);
			IResult<IParameterResult> simPTGA1 = this.Read(IndexId2944Sub3);
			IResult<IParameterResult> simPTGA2 = this.Read(IndexId2944Sub6);
			IResult<IParameterResult> simPTSP = this.Read(IndexId2945Sub0);
			IResult<IParameterResult> dMode = this.Read(IndexId2820Sub1);

			// Any failed read aborts with CommunicationFault before a single parameter has been
			// changed.
			if (trqLimMotMode.HasError | trqLimGenMode.HasError |
				chNPTM.HasError | chNPTONoise.HasError | chNPTOSetpoint.HasError | chNPTODrz.HasError | trqMax1.HasError | trqMax2.HasError |
				simValues.HasError | simPTGA1.HasError | simPTGA2.HasError | simPTSP.HasError |
				dMode.HasError)
			{
				return new Lanrovel.Engineering.Result(PredefinedError.CommunicationFault);
			}

			// AG Sync:
			this.Write(IndexId2824Sub0, 0);	// Setze Motormomenten-Limit auf 0
			// The generator-side limit is set here and the motor-side limit just above; both are
			// restored from the saved reads at the end.
			this.Write(IndexId2825Sub0, 11);		// Setze Generatormomenten-Limit
			this.Write(IndexId2837Sub5, 1);	// Einspeisung von "Signalgenerator" (=1)
			// The value written to IndexId2837Sub1 depends on the scope type; the slow second run
			// later overwrites it again.
			if (this.Sequence.SmallOscilloscopeShortMfe)
				this.Write(IndexId2837Sub1, 1000);
			else
				this.Write(IndexId2837Sub1, 62);
			this.Write(IndexId2837Sub2, 20.0);
			// Uses testDrz from the last MotorSpeedText read, so the velocity must have been
			// entered for a non-zero test speed.
			this.Write(IndexId2837Sub6, this.testDrz);	// Testdrehzahl

			// Each torque maximum is raised to 40 only when it was lower, and a flag remembers
			// that it has to be restored.
			int trqLimMot = Convert.ToInt32(trqMax1.ResultObject.ParameterValue.Value);
			bool bTrqLimMot = false;
			if (trqLimMot < 40.0)
			{
				this.Write(IndexId60E0Sub0, 40.0);  // Motormomenten-Limit auf 40% setzen (wenn vorher nicht schon >= 40% eingestellt war)
				bTrqLimMot = true;
			}

			int trqLimGen = Convert.ToInt32(trqMax2.ResultObject.ParameterValue.Value);
			bool bTrqLimGen = false;
			if (trqLimGen < 40.0)
			{
				this.Write(IndexId60E1Sub0, 40.0);  // Generatormomenten-Limit auf 40% setzen (wenn vorher nicht schon >= 40% eingestellt war)
				bTrqLimGen = true;
			}

			this.Write(IndexId2943Sub0, 0);			// Zustand Simulation Plant Aus, No Simulation
			this.Write(IndexId2944Sub3, 0);
			this.Write(IndexId2944Sub6, 0);
			this.Write(IndexId2945Sub0, 400);

			// The scope is started before the inverter is enabled.
			this.Write(IndexId2604Sub0, (object)2);	// Start-Befehl

			// Only a value of 1 sets the flag handed to EnableInverter; every other value passes
			// false.
			int motorkennung = Convert.ToInt32(dMode.ResultObject.ParameterValue.Value);

			bool motor = (motorkennung == 1);

			this.EnableInverter(motor);

			Lanrovel.Engineering.IResult retres = new Lanrovel.Engineering.Result();
			this.bodeAbort = false;
			this.timeOut = false;
			// The first recording gets 10 seconds; the slow recording below gets 15.
			DateTime t1 = DateTime.Now.AddSeconds(10);

			// LowAndHigh holds progress at 20 so the second run counts up from there; a short
			// scope jumps to 80; a long scope adds 7 per second, 27, 34, ..., capped at 90.
			int progr = 20;	// Fortschrittsanzeige in Prozent

			// Polled once per second; the loop ends when the scope stops, the deadline passes,
			// cancellation is requested or a trip is active.
			do
			{
				Thread.Sleep(1000);

				// progress
				if (LowAndHigh == true)
				{
					progr = 20;
				}
				else if (this.Sequence.SmallOscilloscopeShortMfe)
				{
					progr = 80;
				}
				else
				{
					progr += 7;
					if (progr > 90)
					{
						progr = 90;
					}
				}

				if (progress != null)
				{
					// Fortschrittsanzeige
					progress.Report(new StateAndProgress(Status.Running, progr));
				}

				// Prüfung Timeout
				if ((DateTime.Now > t1))
				{
					this.timeOut = true;
				}

				// Prüfung Abbruch
				if (cancellationToken.IsCancellationRequested)
				{
					this.bodeAbort = true;
				}

				// Prüfung Fehler
				errFaultStop = (this.GetWarnState() == WarnState.TripActive);
			} while ((this.CheckOscIsRunning() && (!this.timeOut && !this.bodeAbort && !errFaultStop)));	// Abfolge Schleife wichtig

			// Reglersperre ohne Fangen
			this.DisableInverter();

			// When several conditions hold, later checks overwrite earlier ones: cancellation
			// beats timeout, which beats a device fault.
			if (errFaultStop == true)
			{
				retres = new Lanrovel.Engineering.Result(PredefinedError.DeviceFault);
			}
			if (this.timeOut == true)
			{
				retres = new Lanrovel.Engineering.Result(PredefinedError.OscilloscopeStartTriggerMissed);
			}
			if (this.bodeAbort == true)
			{
				retres = new Lanrovel.Engineering.Result(PredefinedError.CanceledByUser);
			}

			// write scope results to arrays
			// only get the data when no failure occurred
			if (!this.timeOut && !this.bodeAbort && !errFaultStop)
			{
				// Scope data is stored only after a clean finish; otherwise the arrays keep their
				// previous contents.
				if (progress != null)
				{
					// Fortschrittsanzeige
					progress.Report(new StateAndProgress(Status.Calculating, progr));
				}
				// Save the results:

				// 3 Zeitverläufe in Einwortzeiten in den Zeitloks [0], [1], [2]
				this.StoreScopeData(this.zeitverlaufHighMFE, 3, 1, 4, 4, 4, 0);
				// BodeDataAvailable gates the slow recording: a failed first run skips it.
				this.BodeDataAvailable = true;
			}
			else
			{
				this.BodeDataAvailable = false;
			}

			// restart scope with slow sample rate for the low frequency range

			if (this.BodeDataAvailable && LowAndHigh)
			{
				// The second run changes the excitation and the scope sample time, restarts the
				// scope and re-enables the inverter with the same motor flag.
				this.Write(IndexId2837Sub1, 5000);
				this.Write(IndexId2605Sub0, 2000000.0);  // Scope Samplerate hochsetzen

				this.Write(IndexId2604Sub0, (object)2);	// Start-Befehl

				this.EnableInverter(motor);

				this.bodeAbort = false;
				this.timeOut = false;
				t1 = DateTime.Now.AddSeconds(15);

				do
				{
					Thread.Sleep(1000);

					// progress
					progr += 10;
					// Progress grows by 10 per second from the first run's value, e.g. 30, 40,
					// ..., capped at 90.
					if (progr > 90)
					{
						progr = 90;
					}

					if (progress != null)
					{
						// Fortschrittsanzeige
						progress.Report(new StateAndProgress(Status.Running, progr));
					}

					// Prüfung Timeout
					if ((DateTime.Now > t1))
					{
						this.timeOut = true;
					}

					// Prüfung Abbruch
					if (cancellationToken.IsCancellationRequested)
					{
						this.bodeAbort = true;
					}

					errFaultStop = (this.GetWarnState() == WarnState.TripActive);
				} while ((this.CheckOscIsRunning() && (!this.timeOut && !this.bodeAbort && !errFaultStop)));	// Abfolge Schleife wichtig

				// Reglersperre ohne Fangen
				this.DisableInverter();

				// Same precedence as after the first run; these results replace the first run's.
				if (errFaultStop == true)
				{
					retres = new Lanrovel.Engineering.Result(PredefinedError.DeviceFault);
				}
				if (this.timeOut == true)
				{
					retres = new Lanrovel.Engineering.Result(PredefinedError.OscilloscopeStartTriggerMissed);
				}
				if (this.bodeAbort == true)
				{
					retres = new Lanrovel.Engineering.Result(PredefinedError.CanceledByUser);
				}

				// write scope results to arrays
				// only get the data when no failure occurred
				if (!this.timeOut && !this.bodeAbort && !errFaultStop)
				{
					if (progress != null)
					{
						// Fortschrittsanzeige
						progress.Report(new StateAndProgress(Status.Calculating, progr));
					}
					// Save the results:

					// 3 Zeitverläufe in Einwortzeiten in den Zeitloks [0], [1], [2]
					this.StoreScopeData(this.zeitverlaufLowMFE, 3, 1, 4, 4, 4, 0);
					this.BodeDataAvailable = true;
				}
				else
				{
					this.BodeDataAvailable = false;
				}
			}

			// restore parameters before leaving
			this.Write(chNPTODrz.ResultObject.ParameterValue);
			// Every path past the read check reaches this restore block, including timeout,
			// cancellation and trips; values read at the start are written back.
			this.Write(chNPTOSetpoint.ResultObject.ParameterValue);
			this.Write(chNPTONoise.ResultObject.ParameterValue);
			this.Write(chNPTM.ResultObject.ParameterValue);
			this.Write(simPTSP.ResultObject.ParameterValue);
			this.Write(simPTGA1.ResultObject.ParameterValue);
			this.Write(simPTGA2.ResultObject.ParameterValue);
			this.Write(simValues.ResultObject.ParameterValue);
			// Torque maxima are restored only when they were raised, so a user setting of 40 or
			// more is never written back.
			if (bTrqLimMot == true)
			{
				this.Write(IndexId60E0Sub0, trqLimMot);  // Motormomenten-Limit auf alten Wert stellen
			}
			if (bTrqLimGen == true)
			{
				this.Write(IndexId60E1Sub0, trqLimGen);  // Generatormomenten-Limit auf alten Wert stellen
			}
			this.Write(trqLimGenMode.ResultObject.ParameterValue);
			this.Write(trqLimMotMode.ResultObject.ParameterValue);
			this.Write(IndexId2604Sub0, (object)3);	// actual scope parameters are deleted
			// Carries the error of the last failing run, or success when both runs finished
			// cleanly.
			return retres;
		}

		private bool CalculateBodeFFT(bool LowAndHigh)
		{
			int i;
			double outl;
			// 256 because sampleRateFast is 62.5; the low range uses the same test with 2000.
			int windowSizeFast = AnalysisOfMechanicsStep.sampleRateFast == 62.5 ? 256 : 1024;
			int L = this.zeitverlaufHighMFE[0].Length;

			double[] x_mess = new double[L];
			double[] y_mess = new double[L];

			for (i = 0; i < L; i++)
			{
				// Drehmomentscope
				outl = this.zeitverlaufHighMFE[0][i] / Math.Pow(2, 30);
				// Torque samples are divided by 2^30 and scaled by MaxCurrentDevice /
				// RatedCurrent4Torque, so the GetScaling result feeds in here.
				outl = outl * this.Sequence.MaxCurrentDevice / this.Sequence.RatedCurrent4Torque;
				x_mess[i] = outl;

				// Drehzahlscope
				outl = this.zeitverlaufHighMFE[1][i] / Math.Pow(2, 30);
				outl = outl * 60000.0 * 4.0 - this.testDrz;		// add shift because Scope is used with 'Start Logic Control'
				// Dividing by RatedSpeed normalizes the speed; unlike the slow recording below,
				// the fast one also has testDrz subtracted.
				outl = outl / this.Sequence.RatedSpeed;
				y_mess[i] = outl;
			}

			// Each AnalyseFast result supplies AbsoluteValues and Phasing per bin; its length N
			// sets the frequency step in the short-scope branch.
			FourierResult FFT_Data_VMoment = CommissioningSequence.Tools.FourierAnalysis.AnalyseFast(x_mess);
			FourierResult FFT_Data_VDrehzahl = CommissioningSequence.Tools.FourierAnalysis.AnalyseFast(y_mess);

			int maxNumberFraction = FFT_Data_VMoment.AbsoluteValues.Length;
			// Bin spacing for the long-scope branch: each entry of Constants.Frequenzvektor is
			// divided by it to find its bin.
			double frequPerBin = AnalysisOfMechanicsStep.sampleRateFast == 62.5 ? 0.244140625 : 0.06103515625;

			double[] vm_bode = new double[windowSizeFast]; //Gesamtverstärkung
			double[] ph_bode = new double[windowSizeFast]; //Gesamtwinkel;
			double[] fr_bode = new double[windowSizeFast]; // Frequenzvektor

			// Denominate MomentBode By Speed to get Bode of Mechanics (Vdrehzahl/Vmoment)
			for (i = 0; i < windowSizeFast; i++)
			{
				double vm_moment, vm_drehzahl, ph_moment, ph_drehzahl;
				// Short scope takes bins 1 to 256, skipping bin 0; f = (i + 1) * 1e6 / 62.5 /
				// (2N), so with N = 2048 the step is 3.90625 Hz.
				if (this.Sequence.SmallOscilloscopeShortMfe == true)
				{
					// Taking the scope as is is the right way:
					vm_moment = FFT_Data_VMoment.AbsoluteValues[i + 1];
					vm_drehzahl = FFT_Data_VDrehzahl.AbsoluteValues[i + 1];
					ph_moment = FFT_Data_VMoment.Phasing[i + 1];
					ph_drehzahl = FFT_Data_VDrehzahl.Phasing[i + 1];
					fr_bode[i] = (i + 1) * 1000000.0 / AnalysisOfMechanicsStep.sampleRateFast / (2 * maxNumberFraction);
				}
				else
				{
					// long scope: take the frequencies of the frequency vector
					int index = Convert.ToInt32(Constants.Frequenzvektor[i] / frequPerBin);
					// Convert.ToInt32 rounds to the nearest bin, but the curve keeps the exact
					// vector frequency, not the bin's.
					vm_moment = FFT_Data_VMoment.AbsoluteValues[index];
					vm_drehzahl = FFT_Data_VDrehzahl.AbsoluteValues[index];
					ph_moment = FFT_Data_VMoment.Phasing[index];
					ph_drehzahl = FFT_Data_VDrehzahl.Phasing[index];
					fr_bode[i] = Constants.Frequenzvektor[i];
				}

				// Gain is speed over torque amplitude in dB; a ratio of 0.1 gives -20 dB.
				vm_bode[i] = (20.0 * Math.Log10(vm_drehzahl / vm_moment));
				// The phase of the pair comes from Fitting.CalculatePhase with the torque phase
				// first.
				ph_bode[i] = Fitting.CalculatePhase(ph_moment, ph_drehzahl);
			}

			// The high curve is replaced by new arrays; any earlier curve, e.g. from an import, is
			// dropped.
			this.FrequenzverlaufGemessenHigh[0] = fr_bode;//Frequenzvektor
			this.FrequenzverlaufGemessenHigh[1] = vm_bode; //Gesamtverstärkung
			this.FrequenzverlaufGemessenHigh[2] = ph_bode; //Gesamtwinkel;

			if (LowAndHigh == true)
			{
				// zweiter Meßzeitraum, grobes Scopefenster
				// Bodediagramm via DFT-Zeitverläufe und normale Phasenauswertung

				int windowSizeSlow = AnalysisOfMechanicsStep.sampleRateSlow == 2000 ? 256 : 1024;
				// Sized from the slow recording itself, so it can differ from the fast length.
				L = this.zeitverlaufLowMFE[0].Length;

				double[] x_messlow = new double[L];
				double[] y_messlow = new double[L];

				for (i = 0; i < L; i++)
				{
					// Drehmomentscope
					outl = this.zeitverlaufLowMFE[0][i] / Math.Pow(2, 30);
					outl = outl * this.Sequence.MaxCurrentDevice / this.Sequence.RatedCurrent4Torque;
					x_messlow[i] = outl;

					// Drehzahlscope
					outl = this.zeitverlaufLowMFE[1][i] / Math.Pow(2, 30);
					// No testDrz subtraction in the slow recording.
					outl = outl * 60000.0 * 4.0;
					outl = outl / this.Sequence.RatedSpeed;
					y_messlow[i] = outl;
				}

				FourierResult FFT_Data_VMomentLow = CommissioningSequence.Tools.FourierAnalysis.AnalyseFast(x_messlow);
				FourierResult FFT_Data_VDrehzahlLow = CommissioningSequence.Tools.FourierAnalysis.AnalyseFast(y_messlow);

				maxNumberFraction = FFT_Data_VMomentLow.AbsoluteValues.Length;

				double[] vm_bodelow = new double[windowSizeSlow]; //Gesamtverstärkung
				double[] ph_bodelow = new double[windowSizeSlow]; //Gesamtwinkel;
				double[] fr_bodelow = new double[windowSizeSlow]; // Frequenzvektor

				// Denominate MomentBode By Speed to get Bode of Mechanics (Vdrehzahl/Vmoment)
				for (i = 0; i < windowSizeSlow; i++)
				{
					// Taking the scope as is is the right way:
					double vm_moment = FFT_Data_VMomentLow.AbsoluteValues[i + 1];
					double vm_drehzahl = FFT_Data_VDrehzahlLow.AbsoluteValues[i + 1];
					double ph_moment = FFT_Data_VMomentLow.Phasing[i + 1];
					double ph_drehzahl = FFT_Data_VDrehzahlLow.Phasing[i + 1];
					// f = (i + 1) * 1e6 / 2000 / (2N); with N = 2048 the step is 0.1220703125 Hz,
					// 32 times finer than the fast step.
					fr_bodelow[i] = (i + 1) * 1000000.0 / AnalysisOfMechanicsStep.sampleRateSlow / (2 * maxNumberFraction);

					vm_bodelow[i] = (20.0 * Math.Log10(vm_drehzahl / vm_moment));
					ph_bodelow[i] = Fitting.CalculatePhase(ph_moment, ph_drehzahl);
				}
				// Smoothing
				// needed for rectangle signal
				ph_bodelow = CommissioningSequence.Tools.SignalTransformation.Smooth(ph_bodelow, 0);
				// Only the low-range gain and phase are smoothed; the high range stays raw.
				vm_bodelow = CommissioningSequence.Tools.SignalTransformation.Smooth(vm_bodelow, 0);

				this.FrequenzverlaufGemessenLow[0] = fr_bodelow; //Frequenzvektor
				this.FrequenzverlaufGemessenLow[1] = vm_bodelow; //Gesamtverstärkung
				this.FrequenzverlaufGemessenLow[2] = ph_bodelow; //Gesamtwinkel;

				// Paired indices of low and high points at the same frequency: unten holds low
				// indices, oben the matching high ones.
				List<int> unten = new List<int>();
				List<int> oben = new List<int>();
				// bestimmen, welche Signalteile übereinstimmen
				int anfangPtr = 0;
				// anfangPtr keeps each search from re-scanning earlier low points; it is set to
				// the match itself, so the next search starts there.
				for (int i_oben = 0; i_oben < windowSizeFast; i_oben++)
				{
					// search frequencies of the low range that fit to the high range and save them in unten and oben vectors
					for (int i_unten = anfangPtr; i_unten < windowSizeSlow; i_unten++)
					{
						// With a tolerance of 1E-100, only frequencies that are exactly equal as
						// doubles match.
						if (Math.Abs(this.FrequenzverlaufGemessenHigh[0][i_oben] - this.FrequenzverlaufGemessenLow[0][i_unten]) < 1E-100)
						{
							unten.Add(i_unten);
							oben.Add(i_oben);
							anfangPtr = i_unten;
							break;
						}
					}
				}

				// es werden überlappende Frequenzbereiche aus den beiden Oszis zu einem Bode-Diagramm zusammengesetzt
				int sigLength_ges = windowSizeSlow + windowSizeFast - unten.Count;
				// Merged length is both windows minus the shared points: 256 + 256 - 8 = 504 for
				// eight matches.
				double[] vm_bodeSum = new double[sigLength_ges];
				double[] ph_bodeSum = new double[sigLength_ges];
				double[] fr_bodeSum = new double[sigLength_ges];

				// Number of high points skipped so far; later high points move left by this amount
				// to close the gaps.
				int cntr = 0;
				for (int j = 0; j < windowSizeSlow + windowSizeFast; j++)
				{
					// Low frequency part
					if (j < windowSizeSlow)
					{
						fr_bodeSum[j] = FrequenzverlaufGemessenLow[0][j];
						vm_bodeSum[j] = FrequenzverlaufGemessenLow[1][j];
						ph_bodeSum[j] = FrequenzverlaufGemessenLow[2][j];
						// Falls die Frequenzen übereinstimmen, werden beide Anteile gemittelt
						if (unten.Contains(j))
						{
							// At a shared frequency, gain and phase are the mean of the low and
							// high values; the low frequency value is kept.
							int magnitude_indicator = unten.IndexOf(j);
							int index = oben[magnitude_indicator];
							vm_bodeSum[j] = (FrequenzverlaufGemessenLow[1][j] + vm_bode[index]) * 0.5;
							ph_bodeSum[j] = (FrequenzverlaufGemessenLow[2][j] + ph_bode[index]) * 0.5;
						}
					}
					// High frequency part: already averaged values are skipped
					else if (oben.Contains(j - windowSizeSlow))
					{
						// A matched high point was already averaged into the low part, so it is
						// skipped.
						cntr += 1;
					}
					else
					{
						fr_bodeSum[j - cntr] = fr_bode[j - windowSizeSlow];
						vm_bodeSum[j - cntr] = vm_bode[j - windowSizeSlow];
						ph_bodeSum[j - cntr] = ph_bode[j - windowSizeSlow];
					}
				}
				// save in main result structure
				this.FrequenzverlaufGemessenSumme[0] = fr_bodeSum;
				this.FrequenzverlaufGemessenSumme[1] = vm_bodeSum;
				this.FrequenzverlaufGemessenSumme[2] = ph_bodeSum;
			}
			else	// kein LowAndHigh
			{
				// copy data in the main framework structure
				this.FrequenzverlaufGemessenSumme[0] = this.FrequenzverlaufGemessenHigh[0];
				// No copy is made: the merged slots refer to the same inner arrays as the high
				// curve.
				this.FrequenzverlaufGemessenSumme[1] = this.FrequenzverlaufGemessenHigh[1];
				this.FrequenzverlaufGemessenSumme[2] = this.FrequenzverlaufGemessenHigh[2];
			}
			return true;
		}

		private FittingResult FitBodeMechanics(double TM)
		{
			FittingResult fit;
			double omega, re, im, nenner, whl, phl, reA, imA, ampA, phA, reB, imB, ampB, phB, reC, imC, ampC, phC, amp, phaseShift, reMes, imMes, reSim, imSim, fehler;

			// Versuch 1 : Prüfung auf EMS
			FittingResult fitResults_EMS = CustomFitting.FitEMS1(this.FrequenzverlaufGemessenSumme[0], this.FrequenzverlaufGemessenSumme[1], this.FrequenzverlaufGemessenSumme[2]);
			double[] omega_EMS = new double[this.FrequenzverlaufGemessenSumme[0].Length];			// Vektoren zur Plausibilisierung durch Neuberechnung
			double[] vm_bodeSimu_EMS = new double[this.FrequenzverlaufGemessenSumme[0].Length];
			double[] ph_bodeSimu_EMS = new double[this.FrequenzverlaufGemessenSumme[0].Length];

			// This pair of locals is reused for the two- and three-mass scores further down.
			double fehlerquadrat_EMS = 0.0;
			double fehlerbetrag_Amp_EMS = 0.0;	// Fehler im Amplitudenfrequenzgang

			// Each model is re-evaluated at the measured frequencies: A = e^(-jωTsi) / (1 - ω²T2²
			// + jωT1) with the time constants in Sequence.FittingResult, times B = 1 / (jωTh) with
			// the fit's Th.
			if (fitResults_EMS.Converged)
			{
				for (int j = 0; j < this.FrequenzverlaufGemessenSumme[0].Length; j++)
				{
					// omega_EMS holds the frequencies in Hz; ω = 2πf is used only for the model.
					omega_EMS[j] = this.FrequenzverlaufGemessenSumme[0][j];
					omega = 2 * Math.PI * omega_EMS[j];

					// A
					re = 1 - omega * omega * this.Sequence.FittingResult.T2 * this.Sequence.FittingResult.T2;
					im = omega * this.Sequence.FittingResult.T1;
					nenner = re * re + im * im;
					whl = Math.Cos(omega * this.Sequence.FittingResult.Tsi);
					phl = Math.Sin(omega * this.Sequence.FittingResult.Tsi);
					reA = (re * whl - im * phl) / nenner;
					imA = -(im * whl + re * phl) / nenner;
					ampA = Math.Sqrt(reA * reA + imA * imA);
					phA = Math.Atan2(imA, reA);

					// B
					reB = 0;
					// B has no real part, so its phase is -90° for a positive Th.
					imB = -1.0 / (omega * fitResults_EMS.Th);
					ampB = Math.Sqrt(reB * reB + imB * imB);
					phB = Math.Atan2(imB, reB);

					// Neuberechneter Betrag
					amp = ampA * ampB;

					// Neuberechnete Gesamtphasenverschiebung in °
					phaseShift = phA + phB;
					// Converted to degrees and folded once into (-180, 180): e.g. -200.5° becomes
					// 159.5° and 190° becomes -170°.
					phaseShift = phaseShift * 180.0 / Math.PI;
					if (phaseShift >= 180.0)
					{
						phaseShift = phaseShift - 360.0;
					}
					else if (phaseShift <= -180.0)
					{
						phaseShift = phaseShift + 360.0;
					}

					vm_bodeSimu_EMS[j] = 20.0 * Math.Log10(amp);
					ph_bodeSimu_EMS[j] = phaseShift;

					// Normieren, Differenz bilden, quadrieren, summieren
					whl = Math.Cos(this.FrequenzverlaufGemessenSumme[2][j] * Math.PI / 180.0);
					phl = Math.Sin(this.FrequenzverlaufGemessenSumme[2][j] * Math.PI / 180.0);
					// The measured point becomes a complex value of magnitude 10^(dB/20), e.g. -20
					// dB gives 0.1, at the measured phase.
					reMes = Math.Pow(10, 0.05 * this.FrequenzverlaufGemessenSumme[1][j]) * whl;
					imMes = Math.Pow(10, 0.05 * this.FrequenzverlaufGemessenSumme[1][j]) * phl;
					whl = Math.Cos(phaseShift * Math.PI / 180.0);
					phl = Math.Sin(phaseShift * Math.PI / 180.0);
					reSim = amp * whl;
					imSim = amp * phl;

					// The squared complex distance is weighted by ω, so high-frequency points
					// weigh more in this score.
					re = reMes - reSim;
					im = imMes - imSim;
					fehler = re * re + im * im;
					fehlerquadrat_EMS += fehler * omega;

					// Betrag des Fehlers im Model (ohne Normierung nach Frequenz)
					fehler = Math.Abs(this.FrequenzverlaufGemessenSumme[1][j] - vm_bodeSimu_EMS[j]);
					// The gain score is the unweighted absolute dB difference per point.
					fehlerbetrag_Amp_EMS += fehler;
				}
				this.FrequenzverlaufGefittetEMS[0] = omega_EMS;
				this.FrequenzverlaufGefittetEMS[1] = vm_bodeSimu_EMS;
				this.FrequenzverlaufGefittetEMS[2] = ph_bodeSimu_EMS;
				// A negative Th or a non-finite score is replaced by 1E+100, as is a fit that did
				// not converge. Failed models get 1E+100, 1E+101 and 1E+102, so when all three
				// fail the one-mass model wins every strict comparison.
				if ((fitResults_EMS.Th < 0.0) || Double.IsNaN(fehlerquadrat_EMS) || Double.IsPositiveInfinity(fehlerquadrat_EMS) || Double.IsNegativeInfinity(fehlerquadrat_EMS))
				{
					fehlerquadrat_EMS = 1E+100;
					fehlerbetrag_Amp_EMS = 1E+100;
				}
			}
			else
			{
				fehlerquadrat_EMS = 1E+100;
				fehlerbetrag_Amp_EMS = 1E+100;
			}
			this.fehlerquadrat[0] = fehlerquadrat_EMS;
			this.fehlerbetragAmp[0] = fehlerbetrag_Amp_EMS;

			// Versuch 2 : Prüfung auf ZMS
			FittingResult fitResults_ZMS = CustomFitting.FitZMS1(this.FrequenzverlaufGemessenSumme[0], this.FrequenzverlaufGemessenSumme[1], this.FrequenzverlaufGemessenSumme[2], this.Sequence.FittingResult.T1, this.Sequence.FittingResult.T2, this.Sequence.FittingResult.Tsi);
			double[] omega_ZMS = new double[this.FrequenzverlaufGemessenSumme[0].Length];
			double[] vm_bodeSimu_ZMS = new double[this.FrequenzverlaufGemessenSumme[0].Length];
			double[] ph_bodeSimu_ZMS = new double[this.FrequenzverlaufGemessenSumme[0].Length];

			fehlerquadrat_EMS = 0.0;
			fehlerbetrag_Amp_EMS = 0.0;

			if (fitResults_ZMS.Converged == true)
			{
				for (int j = 0; j < this.FrequenzverlaufGemessenSumme[0].Length; j++)
				{
					omega_ZMS[j] = this.FrequenzverlaufGemessenSumme[0][j];
					omega = 2 * Math.PI * omega_ZMS[j];

					// A
					re = 1 - omega * omega * this.Sequence.FittingResult.T2 * this.Sequence.FittingResult.T2;
					im = omega * this.Sequence.FittingResult.T1;
					nenner = re * re + im * im;
					whl = Math.Cos(omega * this.Sequence.FittingResult.Tsi);
					phl = Math.Sin(omega * this.Sequence.FittingResult.Tsi);
					reA = (re * whl - im * phl) / nenner;
					imA = -(im * whl + re * phl) / nenner;
					ampA = Math.Sqrt(reA * reA + imA * imA);
					phA = Math.Atan2(imA, reA);

					// B
					reB = 0;
					imB = -1.0 / (omega * fitResults_ZMS.Th);
					ampB = Math.Sqrt(reB * reB + imB * imB);
					phB = Math.Atan2(imB, reB);

					// ZMS
					re = 1.0 - omega * omega * fitResults_ZMS.TL * fitResults_ZMS.TC;
					// The two-mass factor is C = (1 - ω²TL·TC + jωD·TC) / (1 - ω²TL·TC·TM/Th +
					// jωD·TC), using the fit's own parameters.
					im = 1.0 - omega * omega * fitResults_ZMS.TL * fitResults_ZMS.TC * fitResults_ZMS.TM / fitResults_ZMS.Th;
					whl = omega * fitResults_ZMS.D * fitResults_ZMS.TC;
					nenner = im * im + whl * whl;
					reC = (re * im + whl * whl) / nenner;
					imC = whl * (im - re) / nenner;
					ampC = Math.Sqrt(reC * reC + imC * imC);
					phC = Math.Atan2(imC, reC);

					// Neuberechneter Betrag
					amp = ampA * ampB * ampC;

					// Neuberechnete Gesamtphasenverschiebung in °
					phaseShift = phA + phB + phC;
					phaseShift = phaseShift * 180.0 / Math.PI;
					if (phaseShift >= 180.0)
					{
						phaseShift = phaseShift - 360.0;
					}
					else if (phaseShift <= -180.0)
					{
						phaseShift = phaseShift + 360.0;
					}

					vm_bodeSimu_ZMS[j] = 20.0 * Math.Log10(amp);
					ph_bodeSimu_ZMS[j] = phaseShift;

					// Normieren, Differenz bilden, quadrieren, summieren
					whl = Math.Cos(this.FrequenzverlaufGemessenSumme[2][j] * Math.PI / 180.0);
					phl = Math.Sin(this.FrequenzverlaufGemessenSumme[2][j] * Math.PI / 180.0);
					reMes = Math.Pow(10, 0.05 * this.FrequenzverlaufGemessenSumme[1][j]) * whl;
					imMes = Math.Pow(10, 0.05 * this.FrequenzverlaufGemessenSumme[1][j]) * phl;
					whl = Math.Cos(phaseShift * Math.PI / 180.0);
					phl = Math.Sin(phaseShift * Math.PI / 180.0);
					reSim = amp * whl;
					imSim = amp * phl;

					re = reMes - reSim;
					im = imMes - imSim;
					fehler = re * re + im * im;
					fehlerquadrat_EMS += fehler * omega;

					// Betrag des Fehlers im Model (ohne Normierung nach Frequenz)
					fehler = Math.Abs(this.FrequenzverlaufGemessenSumme[1][j] - vm_bodeSimu_ZMS[j]);
					fehlerbetrag_Amp_EMS += fehler;
				}

				this.FrequenzverlaufGefittetZMS[0] = omega_ZMS;
				this.FrequenzverlaufGefittetZMS[1] = vm_bodeSimu_ZMS;
				this.FrequenzverlaufGefittetZMS[2] = ph_bodeSimu_ZMS;

				// Weitere Bedingung: das Verhältnis Th / TM darf nicht sehr groß sein, da sonst EMS das beste Ergebnis liefert
				bool cond = TM > 0.0 && fitResults_ZMS.Th / TM > 1000.0;

				// The Th/TM ratio rejects the fit only when TM is positive; imported files below
				// version 4 pass 0 and bypass it.
				if ((fitResults_ZMS.TC < 0.0) || cond || Double.IsNaN(fehlerquadrat_EMS) || Double.IsPositiveInfinity(fehlerquadrat_EMS) || Double.IsNegativeInfinity(fehlerquadrat_EMS))
				{
					fehlerquadrat_EMS = 1E+101;
					fehlerbetrag_Amp_EMS = 1E+101;
				}
			}
			else
			{
				fehlerquadrat_EMS = 1E+101;
				fehlerbetrag_Amp_EMS = 1E+101;
			}
			this.fehlerquadrat[1] = fehlerquadrat_EMS;
			this.fehlerbetragAmp[1] = fehlerbetrag_Amp_EMS;

			// Versuch 3 : Prüfung auf m-Massensystem
			FittingResult fitResults_DMS = CustomFitting.FitDMS1(this.FrequenzverlaufGemessenSumme[0], this.FrequenzverlaufGemessenSumme[1], this.FrequenzverlaufGemessenSumme[2], this.Sequence.FittingResult.T1, this.Sequence.FittingResult.T2, this.Sequence.FittingResult.Tsi);
			double[] omega_DMS = new double[this.FrequenzverlaufGemessenSumme[0].Length];
			double[] vm_bodeSimu_DMS = new double[this.FrequenzverlaufGemessenSumme[0].Length];
			double[] ph_bodeSimu_DMS = new double[this.FrequenzverlaufGemessenSumme[0].Length];

			fehlerquadrat_EMS = 0.0;
			fehlerbetrag_Amp_EMS = 0.0;

			if (fitResults_DMS.Converged == true)
			{
				for (int j = 0; j < this.FrequenzverlaufGemessenSumme[0].Length; j++)
				{
					omega_DMS[j] = this.FrequenzverlaufGemessenSumme[0][j];
					omega = 2 * Math.PI * omega_DMS[j];

					// A
					re = 1 - omega * omega * this.Sequence.FittingResult.T2 * this.Sequence.FittingResult.T2;
					im = omega * this.Sequence.FittingResult.T1;
					nenner = re * re + im * im;
					whl = Math.Cos(omega * this.Sequence.FittingResult.Tsi);
					phl = Math.Sin(omega * this.Sequence.FittingResult.Tsi);
					reA = (re * whl - im * phl) / nenner;
					imA = -(im * whl + re * phl) / nenner;
					ampA = Math.Sqrt(reA * reA + imA * imA);
					phA = Math.Atan2(imA, reA);

					// B
					reB = 0;
					imB = -1.0 / (omega * fitResults_DMS.Th);
					ampB = Math.Sqrt(reB * reB + imB * imB);
					phB = Math.Atan2(imB, reB);

					// DMS
					re = 1.0 - omega * omega * fitResults_DMS.Koeffizient.B2 + omega * omega * omega * omega * fitResults_DMS.Koeffizient.B4;
					// The three-mass factor divides 1 - ω²B2 + ω⁴B4 + j(ωB1 - ω³B3) by 1 - ω²A2 +
					// ω⁴A4 + j(ωA1 - ω³A3).
					im = 1.0 - omega * omega * fitResults_DMS.Koeffizient.A2 + omega * omega * omega * omega * fitResults_DMS.Koeffizient.A4;
					whl = omega * fitResults_DMS.Koeffizient.B1 - omega * omega * omega * fitResults_DMS.Koeffizient.B3;
					phl = omega * fitResults_DMS.Koeffizient.A1 - omega * omega * omega * fitResults_DMS.Koeffizient.A3;
					nenner = im * im + phl * phl;
					reC = (re * im + whl * phl) / nenner;
					imC = (whl * im - re * phl) / nenner;
					ampC = Math.Sqrt(reC * reC + imC * imC);
					phC = Math.Atan2(imC, reC);

					// Neuberechneter Betrag
					amp = ampA * ampB * ampC;

					// Neuberechnete Gesamtphasenverschiebung in °
					phaseShift = phA + phB + phC;
					phaseShift = phaseShift * 180.0 / Math.PI;
					if (phaseShift >= 180.0)
					{
						phaseShift = phaseShift - 360.0;
					}
					else if (phaseShift <= -180.0)
					{
						phaseShift = phaseShift + 360.0;
					}

					vm_bodeSimu_DMS[j] = 20.0 * Math.Log10(amp);
					ph_bodeSimu_DMS[j] = phaseShift;

					// Normieren, Differenz bilden, quadrieren, summieren
					whl = Math.Cos(this.FrequenzverlaufGemessenSumme[2][j] * Math.PI / 180.0);
					phl = Math.Sin(this.FrequenzverlaufGemessenSumme[2][j] * Math.PI / 180.0);
					reMes = Math.Pow(10, 0.05 * this.FrequenzverlaufGemessenSumme[1][j]) * whl;
					imMes = Math.Pow(10, 0.05 * this.FrequenzverlaufGemessenSumme[1][j]) * phl;
					whl = Math.Cos(phaseShift * Math.PI / 180.0);
					phl = Math.Sin(phaseShift * Math.PI / 180.0);
					reSim = amp * whl;
					imSim = amp * phl;

					re = reMes - reSim;
					im = imMes - imSim;
					fehler = re * re + im * im;
					fehlerquadrat_EMS += fehler * omega;

					// Betrag des Fehlers im Model (ohne Normierung nach Frequenz)
					fehler = Math.Abs(this.FrequenzverlaufGemessenSumme[1][j] - vm_bodeSimu_DMS[j]);
					fehlerbetrag_Amp_EMS += fehler;
				}

				this.FrequenzverlaufGefittetDMS[0] = omega_DMS;
				this.FrequenzverlaufGefittetDMS[1] = vm_bodeSimu_DMS;
				this.FrequenzverlaufGefittetDMS[2] = ph_bodeSimu_DMS;

				// Unlike the other two models, only non-finite scores are rejected here; no
				// parameter sign is checked.
				if ((Double.IsNaN(fehlerquadrat_EMS) || Double.IsPositiveInfinity(fehlerquadrat_EMS) || Double.IsNegativeInfinity(fehlerquadrat_EMS)))
				{
					fehlerquadrat_EMS = 1E+102;
					fehlerbetrag_Amp_EMS = 1E+102;
				}
			}
			else
			{
				fehlerquadrat_EMS = 1E+102;
				fehlerbetrag_Amp_EMS = 1E+102;
			}
			this.fehlerquadrat[2] = fehlerquadrat_EMS;
			this.fehlerbetragAmp[2] = fehlerbetrag_Amp_EMS;

			// write additional information to the log
			string msg1 = "EMS: " + fitResults_EMS.Converged.ToString() + " Fehler: " + fehlerquadrat[0].ToString();
			string msg2 = "ZMS: " + fitResults_ZMS.Converged.ToString() + " Fehler: " + fehlerquadrat[1].ToString();
			string msg3 = "DMS: " + fitResults_DMS.Converged.ToString() + " Fehler: " + fehlerquadrat[2].ToString();

			this.Log?.Create().Level(LogLevel.Information).Text("-----------------------------------------------------------").Write();
			this.Log?.Create().Level(LogLevel.Information).Text(msg1).Write();
			this.Log?.Create().Level(LogLevel.Information).Text(msg2).Write();
			this.Log?.Create().Level(LogLevel.Information).Text(msg3).Write();

			// Entscheidung EMS, ZMS oder DMS nach Fehlerquadrat
			FitErgebnis fehlerE;
			// All comparisons are strict, so ties go to the later branches: equal one- and
			// two-mass scores never select the one-mass model here.
			if ((fehlerquadrat[0] < fehlerquadrat[1]) & (this.fehlerquadrat[0] < this.fehlerquadrat[2]))
			{
				fehlerE = FitErgebnis.EMS;
				this.Log?.Create().Level(LogLevel.Information).Text("Plant is assumed to be a one-mass system").Write();
			}
			else if (fehlerquadrat[1] < fehlerquadrat[2])
			{
				fehlerE = FitErgebnis.ZMS;
				// Prüfung auf Pole bei 0 bzw. Nan
				PruefungPole prufstand = this.Pruefe_Polstellen(fitResults_ZMS.PolNullstellen, 10.0 * Math.PI);
				// Two near-zero and two NaN imaginary pole parts turn a two-mass choice into a
				// one-mass one.
				if ((prufstand.count_0 == 2) && (prufstand.count_nan == 2))
				{
					fehlerE = FitErgebnis.EMS;
					this.Log?.Create().Level(LogLevel.Information).Text("Some eigenvalues of the two-mass system are near to zero").Write();
					this.Log?.Create().Level(LogLevel.Information).Text("-> Plant is assumed to be a one-mass system").Write();
				}
				else
				{
					this.Log?.Create().Level(LogLevel.Information).Text("Plant is assumed to be a two-mass system").Write();
				}
			}
			else
			{
				fehlerE = FitErgebnis.DMS;

				// Prüfung DMS auf Pole bei 0 bzw. Nan
				PruefungPole prufstand = this.Pruefe_Polstellen(fitResults_DMS.PolNullstellen, 10.0 * Math.PI);
				// A three-mass choice falls back to two-mass when exactly two pole parts are near
				// zero, none is NaN and the two-mass fit converged, and further to one-mass when
				// the two-mass poles show the pattern above; four near-zero parts give one-mass
				// directly.
				if ((prufstand.count_0 == 2) && (prufstand.count_nan == 0) && (fitResults_ZMS.Converged))			// only two non-plausible eigenvalues are accepted (but not 3 or 4)
				{
					// Prüfung ZMS auf Pole bei 0 bzw. Nan
					fehlerE = FitErgebnis.ZMS;
					prufstand = this.Pruefe_Polstellen(fitResults_ZMS.PolNullstellen, 10.0 * Math.PI);

					if ((prufstand.count_0 == 2) && (prufstand.count_nan == 2))
					{
						fehlerE = FitErgebnis.EMS;	// only 2 eigenvalues in a ZMS and then they were near to zero
					}

					if (fehlerE == FitErgebnis.EMS)
					{
						this.Log?.Create().Level(LogLevel.Information).Text("Most eigenvalues of the three-mass system are not plausible").Write();
						this.Log?.Create().Level(LogLevel.Information).Text("-> Plant is assumed to be a one-mass system").Write();
					}
					else
					{
						this.Log?.Create().Level(LogLevel.Information).Text("Some eigenvalues of the three-mass system are near to zero").Write();
						this.Log?.Create().Level(LogLevel.Information).Text("-> Plant is assumed to be a two-mass system").Write();
					}
				}
				else if ((prufstand.count_0 == 4) && (prufstand.count_nan == 0))
				{
					fehlerE = FitErgebnis.EMS;
					this.Log?.Create().Level(LogLevel.Information).Text("All eigenvalues are near to zero").Write();
					this.Log?.Create().Level(LogLevel.Information).Text("-> Plant is assumed to be a one-mass system").Write();
				}

				if (fehlerE == FitErgebnis.DMS)
				{
					this.Log?.Create().Level(LogLevel.Information).Text("Plant is assumed to be a three-mass system").Write();
				}
			}
			this.Log?.Create().Level(LogLevel.Information).Text("-----------------------------------------------------------").Write();


			// Val with magnitude profile
			FitErgebnis betragskriteriumE; // Entscheidung EMS, ZMS oder DMS

			// Vergleich der Fehlerbeträge
			if (fehlerbetragAmp[0] < fehlerbetragAmp[1] && fehlerbetragAmp[0] < fehlerbetragAmp[2])
			{
				// The gain score repeats the same decision rules, and this outcome, not the
				// squared-error one, selects the output.
				betragskriteriumE = FitErgebnis.EMS;
			}
			else if (fehlerbetragAmp[1] < fehlerbetragAmp[2])
			{
				betragskriteriumE = FitErgebnis.ZMS;
				// Prüfung auf Pole bei 0 bzw. Nan
				PruefungPole prufstand = this.Pruefe_Polstellen(fitResults_ZMS.PolNullstellen, 10.0 * Math.PI);
				if ((prufstand.count_0 == 2) && (prufstand.count_nan == 2))
				{
					betragskriteriumE = FitErgebnis.EMS;
					this.Log?.Create().Level(LogLevel.Information).Text("Some eigenvalues of the two-mass system are near to zero").Write();
					this.Log?.Create().Level(LogLevel.Information).Text("-> Plant is assumed to be a one-mass system").Write();
				}
				else
				{
					this.Log?.Create().Level(LogLevel.Information).Text("Plant is assumed to be a two-mass system").Write();
				}
			}
			else
			{
				betragskriteriumE = FitErgebnis.DMS;

				// Prüfung DMS auf Pole bei 0 bzw. Nan
				PruefungPole prufstand = this.Pruefe_Polstellen(fitResults_DMS.PolNullstellen, 10.0 * Math.PI);

				if ((prufstand.count_0 == 2) && (prufstand.count_nan == 0) && (fitResults_ZMS.Converged))

				{
					// Prüfung ZMS auf Pole bei 0 bzw. Nan
					betragskriteriumE = FitErgebnis.ZMS;

					prufstand = this.Pruefe_Polstellen(fitResults_ZMS.PolNullstellen, 10.0 * Math.PI);

					if ((prufstand.count_0 == 2) && (prufstand.count_nan == 2))
					{
						betragskriteriumE = FitErgebnis.EMS;
					}

					if (betragskriteriumE == FitErgebnis.EMS)
					{
						this.Log?.Create().Level(LogLevel.Information).Text("Most eigenvalues of the three-mass system are not plausible").Write();
						this.Log?.Create().Level(LogLevel.Information).Text("-> Plant is assumed to be a one-mass system").Write();
					}
					else
					{
						this.Log?.Create().Level(LogLevel.Information).Text("Some eigenvalues of the three-mass system are near to zero").Write();
						this.Log?.Create().Level(LogLevel.Information).Text("-> Plant is assumed to be a two-mass system").Write();
					}

				}
				else if ((prufstand.count_0 == 4) && (prufstand.count_nan == 0))
				{
					betragskriteriumE = FitErgebnis.EMS;
					this.Log?.Create().Level(LogLevel.Information).Text("All eigenvalues are near to zero").Write();
					this.Log?.Create().Level(LogLevel.Information).Text("-> Plant is assumed to be a one-mass system").Write();
				}

				// Runs after the pole checks, so equal Freq_max1 and Freq_min2 force the two-mass
				// result even where the checks had chosen one-mass.
				if (fitResults_DMS.Resonanz.Freq_max1 == fitResults_DMS.Resonanz.Freq_min2)
				{
					betragskriteriumE = FitErgebnis.ZMS;
					this.Log?.Create().Level(LogLevel.Information).Text("Some eigenvalues of the three-mass system are similar to each other.").Write();
					this.Log?.Create().Level(LogLevel.Information).Text("-> Plant is assumed to be a two-mass system").Write();
				}

				if (betragskriteriumE == FitErgebnis.DMS)
				{
					this.Log?.Create().Level(LogLevel.Information).Text("Plant is assumed to be a three-mass system").Write();
				}
			}

			// Prüfung auf Übereinstimmung von Fehlerquadratkriterium und Fehlerbetragkriterium
			this.Sequence.FittingResult.Uncertain = false;
			// Disagreement between the two criteria only sets Uncertain; the gain-based choice is
			// still output.
			if (fehlerE != betragskriteriumE)
			{
				this.Sequence.FittingResult.Uncertain = true;
			}

			// Ausgabe
			switch (betragskriteriumE)
			{
				// The chosen fit is copied into the shared Sequence.FittingResult, which
				// SetNotchFilter, WriteSimParameterValues and Export read; Tsi, T1 and T2 are left
				// as they are.
				case FitErgebnis.ZMS:
					this.Sequence.FittingResult.Typ = fitResults_ZMS.Typ;
					this.Sequence.FittingResult.Converged = fitResults_ZMS.Converged;
					this.Sequence.FittingResult.Th = fitResults_ZMS.Th;
					this.Sequence.FittingResult.Summe_h = fitResults_ZMS.Summe_h;
					this.Sequence.FittingResult.D = fitResults_ZMS.D;
					this.Sequence.FittingResult.TC = fitResults_ZMS.TC;
					this.Sequence.FittingResult.TM = fitResults_ZMS.TM;
					this.Sequence.FittingResult.TL = fitResults_ZMS.TL;
					this.Sequence.FittingResult.Koeffizient = fitResults_ZMS.Koeffizient;
					this.Sequence.FittingResult.Resonanz = fitResults_ZMS.Resonanz;
					this.Sequence.FittingResult.PolNullstellen = fitResults_ZMS.PolNullstellen;
					this.FrequenzverlaufGefittetFinal[0] = this.FrequenzverlaufGefittetZMS[0];
					this.FrequenzverlaufGefittetFinal[1] = this.FrequenzverlaufGefittetZMS[1];
					this.FrequenzverlaufGefittetFinal[2] = this.FrequenzverlaufGefittetZMS[2];
					fit = fitResults_ZMS;
					break;
				case FitErgebnis.DMS:
					this.Sequence.FittingResult.Typ = fitResults_DMS.Typ;
					this.Sequence.FittingResult.Converged = fitResults_DMS.Converged;
					this.Sequence.FittingResult.Th = fitResults_DMS.Th;
					this.Sequence.FittingResult.Summe_h = fitResults_DMS.Summe_h;
					// A three-mass result clears D, TC, TM and TL, so the sim writer uses its own
					// branch instead of these values.
					this.Sequence.FittingResult.D = 0.0;
					this.Sequence.FittingResult.TC = 0.0;
					this.Sequence.FittingResult.TM = 0.0;
					this.Sequence.FittingResult.TL = 0.0;
					this.Sequence.FittingResult.Koeffizient = fitResults_DMS.Koeffizient;
					this.Sequence.FittingResult.Resonanz = fitResults_DMS.Resonanz;
					this.Sequence.FittingResult.PolNullstellen = fitResults_DMS.PolNullstellen;
					this.FrequenzverlaufGefittetFinal[0] = this.FrequenzverlaufGefittetDMS[0];
					this.FrequenzverlaufGefittetFinal[1] = this.FrequenzverlaufGefittetDMS[1];
					this.FrequenzverlaufGefittetFinal[2] = this.FrequenzverlaufGefittetDMS[2];
					fit = fitResults_DMS;
					break;
				case FitErgebnis.EMS:
				// Any value other than the two cases above is output as the one-mass result.
				default:
					this.Sequence.FittingResult.Typ = fitResults_EMS.Typ;
					this.Sequence.FittingResult.Converged = fitResults_EMS.Converged;
					this.Sequence.FittingResult.Th = fitResults_EMS.Th;
					this.Sequence.FittingResult.Summe_h = fitResults_EMS.Summe_h;
					this.Sequence.FittingResult.D = 0.0;
					this.Sequence.FittingResult.TC = 0.0;
					this.Sequence.FittingResult.Koeffizient = fitResults_EMS.Koeffizient;
					this.Sequence.FittingResult.Resonanz = fitResults_EMS.Resonanz;
					this.Sequence.FittingResult.PolNullstellen = fitResults_EMS.PolNullstellen;
					// TM is capped at Th and TL takes the rest: TM 0.02 with Th 0.05 gives TL
					// 0.03; TM 0.08 gives TM 0.05 and TL 0.
					this.Sequence.FittingResult.TM = TM;
					if (this.Sequence.FittingResult.TM > fitResults_EMS.Th)
					{
						this.Sequence.FittingResult.TL = 0.0;
						this.Sequence.FittingResult.TM = fitResults_EMS.Th;
					}
					else
					{
						this.Sequence.FittingResult.TL = fitResults_EMS.Th - this.Sequence.FittingResult.TM;
					}
					this.FrequenzverlaufGefittetFinal[0] = this.FrequenzverlaufGefittetEMS[0];
					this.FrequenzverlaufGefittetFinal[1] = this.FrequenzverlaufGefittetEMS[1];
					this.FrequenzverlaufGefittetFinal[2] = this.FrequenzverlaufGefittetEMS[2];
					fit = fitResults_EMS;
					break;
			}
			// Callers switch on the returned fit's own Typ, as set by the fitting routine.
			return fit;
		}

		private PruefungPole Pruefe_Polstellen(Pol_Nullstellen PN, double grenze)
		{
			// Counts over the four imaginary pole parts: a NaN counts in count_nan, otherwise |Im|
			// below grenze counts in count_0; e.g. NaN, NaN, 5, -5 with grenze 10π give 2 and 2.
			// Zeros are not examined.
			PruefungPole PP;
			PP.count_0 = 0;
			PP.count_nan = 0;
			if (Double.IsNaN(PN.Im_P1))
			{
				PP.count_nan = PP.count_nan + 1;
			}
			else if (Math.Abs(PN.Im_P1) < grenze)
			{
				PP.count_0 = PP.count_0 + 1;
			}

			if (Double.IsNaN(PN.Im_P2))
			{
				PP.count_nan = PP.count_nan + 1;
			}
			else if (Math.Abs(PN.Im_P2) < grenze)
			{
				PP.count_0 = PP.count_0 + 1;
			}

			if (Double.IsNaN(PN.Im_P3))
			{
				PP.count_nan = PP.count_nan + 1;
			}
			else if (Math.Abs(PN.Im_P3) < grenze)
			{
				PP.count_0 = PP.count_0 + 1;
			}

			if (Double.IsNaN(PN.Im_P4))
			{
				PP.count_nan = PP.count_nan + 1;
			}
			else if (Math.Abs(PN.Im_P4) < grenze)
			{
				PP.count_0 = PP.count_0 + 1;
			}
			return PP;
		}

		private void SetNotchFilter()
		{
			// Frequencies are reported only for filters that were actually programmed below.
			this.NotchFilterFreq1 = 0.0;
			this.NotchFilterFreq2 = 0.0;

			double maxFreqCond;
			// The upper frequency limit is the high limit of the first filter frequency parameter;
			// without a linear option, 1000 is used.
			ILinearValue option = this.GetParameter(IndexId2944Sub1).Option as ILinearValue;
			if (option != null)
			{
				maxFreqCond = Convert.ToDouble(option.HighLimit.Value);
			}
			else
			{
				maxFreqCond = 1000.0;
			}

			// Keyed on the type stored by FitBodeMechanics; any other type writes nothing and
			// leaves both adjust properties unchanged.
			switch (this.Sequence.FittingResult.Typ)
			{
				case FitErgebnis.EMS:
					this.Write(Step.IndexId2944Sub3, 0.0);   // Dämpfung im ersten gerätetechnischen Notchfilter
					this.Write(Step.IndexId2944Sub6, 0.0);   // Dämpfung im zweiten gerätetechnischen Notchfilter
					this.Log?.Create().Level(LogLevel.Information).Text("EMS: No notch filter necessary -> both became switched off.").Write();
					this.NotchFilterAdjust1 = NotchFilter.SwitchedOff;
					this.NotchFilterAdjust2 = NotchFilter.SwitchedOff;
					break;

				case FitErgebnis.ZMS:
				{
					double TL = this.Sequence.FittingResult.TL;
					double TM = this.Sequence.FittingResult.TM;
					double TC = this.Sequence.FittingResult.TC;
					double Th = this.Sequence.FittingResult.Th;
					double D = this.Sequence.FittingResult.D;
					double f0 = this.Sequence.FittingResult.Resonanz.Freq_max1;  //Resonanzfrequenz

					// Shared divisor TC·D² of the peak-gain expression below.
					double scundary = TC * D * D;
					double peakAmp = Math.Sqrt(1.0 + TM * TL / (Th * scundary) - 2.0 * TL / scundary + Th * TL / (TM * scundary));
					double ampLimit = 1.0 + TL / TM;
					// Peak gain over the 1 + TL/TM limit; its dB value becomes the first filter's
					// damping.
					double A_low = peakAmp / ampLimit;
					double vm_bode = 20.0 * Math.Log10(A_low);                        //Betrag, Bode [dB]
					// The sweep starts at 1/sqrt(TL·TM·TC/Th) and moves down by a thousandth of
					// that per step, e.g. 600 rad/s in steps of 0.6; it stops below the limit or
					// after 1000 steps.
					double omega = 1.0 / Math.Sqrt(TL * TM * TC / Th);                      //first frequency
					double aim = omega / 1000.0;
					int i = 0;
					bool weiter = false;
					while (weiter == false)
					{
						double re = 1.0 - omega * omega * TL * TC;
						double im = 1.0 - omega * omega * TL * TC * TM / Th;
						double whl = omega * D * TC;
						double nenner = im * im + whl * whl;

						double amMes = (re * im + whl * whl) / nenner;
						double phMes = whl * (im - re) / nenner;
						double amp = Math.Sqrt(amMes * amMes + phMes * phMes);

						// ω is reduced after the gain check, so the exit value lies one step below
						// the point where the gain fell under the limit.
						omega = omega - aim;

						i = i + 1;
						if (amp < ampLimit || i >= 1000)
						{
							weiter = true;
						}
					}
					// Twice the distance in Hz from the resonance to the crossing; e.g. f0 = 120
					// and ω = 628.3 (100 Hz) give 40.
					double psi_notch = 2.0 * (f0 - omega / (2.0 * Math.PI));
					// The filter is programmed only for a resonance above 70 and below the
					// parameter's upper limit; otherwise only the status is set.
					if (f0 > 70)
					{
						if (f0 < maxFreqCond)
						{
							this.Write(Step.IndexId2944Sub1, f0);	// Torsionsfrequenz zur Torsionsschwingungsdämpfung
							this.Write(Step.IndexId2944Sub2, psi_notch);	// Torsionsdämpfung
							this.Write(Step.IndexId2944Sub3, vm_bode);   // Dämpfung
							this.NotchFilterAdjust1 = NotchFilter.Adjusted;
							this.NotchFilterFreq1 = Math.Round(f0, 1);
						}
						else
						{
							this.NotchFilterAdjust1 = NotchFilter.FrequencyTooHigh;
						}
					}
					else
					{
						this.Log?.Create().Level(LogLevel.Information).Text("ZMS: The resonance frequency is lower than 50Hz. A jerk limitation is recommended.").Write();
						this.NotchFilterAdjust1 = NotchFilter.JerkLimitationPreferred;
					}
					// The second filter's damping is always written as 0 for a two-mass system.
					vm_bode = 0;
					this.Write(Step.IndexId2944Sub6, vm_bode);

					this.NotchFilterAdjust2 = NotchFilter.SwitchedOff;

					break;
				}

				case FitErgebnis.DMS:
				{
					double A1 = this.Sequence.FittingResult.Koeffizient.A1;
					double A2 = this.Sequence.FittingResult.Koeffizient.A2;
					double A3 = this.Sequence.FittingResult.Koeffizient.A3;
					double A4 = this.Sequence.FittingResult.Koeffizient.A4;
					double B1 = this.Sequence.FittingResult.Koeffizient.B1;
					double B2 = this.Sequence.FittingResult.Koeffizient.B2;
					double B3 = this.Sequence.FittingResult.Koeffizient.B3;
					double B4 = this.Sequence.FittingResult.Koeffizient.B4;
					double f01 = this.Sequence.FittingResult.Resonanz.Freq_max1;
					double f02 = this.Sequence.FittingResult.Resonanz.Freq_min1;
					double f03 = this.Sequence.FittingResult.Resonanz.Freq_max2;
					double f04 = this.Sequence.FittingResult.Resonanz.Freq_min2;

					// Low-frequency gain reference (f01·f03 / (f02·f04))²; e.g. 100, 300, 80 and
					// 250 give 1.5² = 2.25.
					double A_low1 = f01 * f01 * f03 * f03 / (f02 * f02 * f04 * f04);

					double f0_1 = this.Sequence.FittingResult.Resonanz.Freq_max1;
					double f0_2 = this.Sequence.FittingResult.Resonanz.Freq_max2;
					double vm_bode = 0.0;
					// Peak search over 100 points starting at π·f01, half the resonance in rad/s,
					// stepping 2π·f01/100; for f01 = 100 it spans 314.2 to 936.2 rad/s. psi_notch
					// holds a rad/s value in these loops.
					double aim = 2.0 * Math.PI * f01 / 100.0;
					double psi_notch = Math.PI * f01;

					for (int i = 0; i < 100; i++)
					{
						double re = 1.0 - psi_notch * psi_notch * B2 + psi_notch * psi_notch * psi_notch * psi_notch * B4;
						double im = 1.0 - psi_notch * psi_notch * A2 + psi_notch * psi_notch * psi_notch * psi_notch * A4;
						double whl = psi_notch * B1 - psi_notch * psi_notch * psi_notch * B3;
						double phl = psi_notch * A1 - psi_notch * psi_notch * psi_notch * A3;
						double peakAmp = im * im + phl * phl;

						double amMes = (re * im + whl * phl) / peakAmp;
						phl = (whl * im - re * phl) / peakAmp;
						peakAmp = Math.Sqrt(amMes * amMes + phl * phl);

						if (peakAmp > vm_bode)
						{
							vm_bode = peakAmp;
						}
						psi_notch = psi_notch + aim;
					}
					// The first filter's attenuation is the peak's dB height above the reference.
					double amor_low_dB = 20.0 * Math.Log10(vm_bode / A_low1);
					vm_bode = 0.0;
					// The same search around the second resonance gives the second filter's
					// attenuation.
					aim = 2.0 * Math.PI * f03 / 100.0;
					psi_notch = Math.PI * f03;

					for (int i = 0; i < 100; i++)
					{
						double re = 1.0 - psi_notch * psi_notch * B2 + psi_notch * psi_notch * psi_notch * psi_notch * B4;
						double im = 1.0 - psi_notch * psi_notch * A2 + psi_notch * psi_notch * psi_notch * psi_notch * A4;
						double whl = psi_notch * B1 - psi_notch * psi_notch * psi_notch * B3;
						double phl = psi_notch * A1 - psi_notch * psi_notch * psi_notch * A3;
						double peakAmp = im * im + phl * phl;

						double amMes = (re * im + whl * phl) / peakAmp;
						phl = (whl * im - re * phl) / peakAmp;
						peakAmp = Math.Sqrt(amMes * amMes + phl * phl);

						if (peakAmp > vm_bode)
						{
							vm_bode = peakAmp;
						}
						psi_notch = psi_notch + aim;
					}
					double res_amor_two_dB = 20.0 * Math.Log10(vm_bode / A_low1);
					// Bandwidth search: from the first anti-resonance upward in steps of 2π(f01 -
					// f02)/1000 until the gain exceeds the reference, then from the first
					// resonance until it drops below; each loop stops after 1000 steps.
					psi_notch = 2.0 * Math.PI * f02;				//MinFreq1
					aim = 2.0 * Math.PI * (f01 - f02) / 1000.0;	//Delta f

					int zaehler = 0;
					bool weiter = false;
					while (!weiter)
					{
						double re = 1.0 - psi_notch * psi_notch * B2 + psi_notch * psi_notch * psi_notch * psi_notch * B4;
						double im = 1.0 - psi_notch * psi_notch * A2 + psi_notch * psi_notch * psi_notch * psi_notch * A4;
						double whl = psi_notch * B1 - psi_notch * psi_notch * psi_notch * B3;
						double phl = psi_notch * A1 - psi_notch * psi_notch * psi_notch * A3;
						double peakAmp = im * im + phl * phl;

						double amMes = (re * im + whl * phl) / peakAmp;
						phl = (whl * im - re * phl) / peakAmp;
						peakAmp = Math.Sqrt(amMes * amMes + phl * phl);
						psi_notch = psi_notch + aim;
						zaehler = zaehler + 1;

						if (peakAmp > A_low1 || zaehler >= 1000)
						{
							weiter = true;
						}
					}
					// Taken after the step increment, so the edge lies one step beyond the
					// crossing.
					double bw1 = psi_notch;
					psi_notch = 2.0 * Math.PI * f01;

					zaehler = 0;
					weiter = false;
					while (!weiter)
					{
						double re = 1.0 - psi_notch * psi_notch * B2 + psi_notch * psi_notch * psi_notch * psi_notch * B4;
						double im = 1.0 - psi_notch * psi_notch * A2 + psi_notch * psi_notch * psi_notch * psi_notch * A4;
						double whl = psi_notch * B1 - psi_notch * psi_notch * psi_notch * B3;
						double phl = psi_notch * A1 - psi_notch * psi_notch * psi_notch * A3;
						double peakAmp = im * im + phl * phl;

						double amMes = (re * im + whl * phl) / peakAmp;
						phl = (whl * im - re * phl) / peakAmp;
						peakAmp = Math.Sqrt(amMes * amMes + phl * phl);
						psi_notch = psi_notch + aim;
						zaehler = zaehler + 1;

						if (peakAmp < A_low1 || zaehler >= 1000)
						{
							weiter = true;
						}
					}
					double bw2 = psi_notch;

					// Width between both edges in Hz, doubled; a 62.83 rad/s gap gives 20.
					double psi_notch1 = 2.0 * ((bw2 - bw1) / (2.0 * Math.PI));
					// Zweites gerätetechnisches Filter einstellen
					psi_notch = 2.0 * Math.PI * f04;
					// Second filter: from the second anti-resonance upward in steps of 2π(f03 -
					// f04)/1000 until the gain exceeds the reference.
					aim = 2.0 * Math.PI * (f03 - f04) / 1000.0;
					zaehler = 0;
					weiter = false;
					while (!weiter)
					{
						double re = 1.0 - psi_notch * psi_notch * B2 + psi_notch * psi_notch * psi_notch * psi_notch * B4;
						double im = 1.0 - psi_notch * psi_notch * A2 + psi_notch * psi_notch * psi_notch * psi_notch * A4;
						double whl = psi_notch * B1 - psi_notch * psi_notch * psi_notch * B3;
						double phl = psi_notch * A1 - psi_notch * psi_notch * psi_notch * A3;
						double peakAmp = im * im + phl * phl;

						double amMes = (re * im + whl * phl) / peakAmp;
						phl = (whl * im - re * phl) / peakAmp;
						peakAmp = Math.Sqrt(amMes * amMes + phl * phl);
						psi_notch = psi_notch + aim;
						zaehler = zaehler + 1;

						if (peakAmp > A_low1 || zaehler >= 1000)
						{
							weiter = true;
						}
					}
					// Twice the distance in Hz from the second resonance to that crossing.
					double notch_sens2 = 2.0 * (f03 - psi_notch / (2.0 * Math.PI));

					// Each filter is judged on its own resonance with the same rule as the
					// two-mass case, so one can be programmed while the other is not.
					if (f0_1 > 70)
					{
						if (f0_1 < maxFreqCond)
						{
							this.Write(IndexId2944Sub1, f0_1);	// set first torsion frequency value which should be attenuated
							this.Write(IndexId2944Sub2, psi_notch1);   // set strength of attenuation
							this.Write(IndexId2944Sub3, amor_low_dB);  // set amount of att.
							this.NotchFilterAdjust1 = NotchFilter.Adjusted;
							this.NotchFilterFreq1 = Math.Round(f0_1, 1);

						}
						else
						{
							this.Log?.Create().Level(LogLevel.Information).Text("DMS: The first resonance frequency is higher than the object limit. An adjustment is not possible.").Write();
							this.NotchFilterAdjust1 = NotchFilter.FrequencyTooHigh;
						}
					}
					else
					{
						this.Log?.Create().Level(LogLevel.Information).Text("DMS: The first resonance frequency is lower than 50Hz. A jerk limitation is recommended.").Write();
						this.NotchFilterAdjust1 = NotchFilter.JerkLimitationPreferred;
					}
					if (f0_2 > 70)
					{
						if (f0_2 < maxFreqCond)
						{
							this.Write(IndexId2944Sub4, f0_2);	// set second torsion frequency value which should be attenuated
							this.Write(IndexId2944Sub5, notch_sens2);  // set strength of attenuation
							this.Write(IndexId2944Sub6, res_amor_two_dB);  // set amount of att.
							this.NotchFilterAdjust2 = NotchFilter.Adjusted;
							this.NotchFilterFreq2 = Math.Round(f0_2, 1);
						}
						else
						{
							this.Log?.Create().Level(LogLevel.Information).Text("DMS: The second resonance frequency is higher than the object limit. An adjustment is not possible.").Write();
							this.NotchFilterAdjust2 = NotchFilter.FrequencyTooHigh;
						}
					}
					else
					{
						this.Log?.Create().Level(LogLevel.Information).Text("DMS: The second resonance frequency is lower than 50Hz. A jerk limitation is recommended.").Write();
						this.NotchFilterAdjust2 = NotchFilter.JerkLimitationPreferred;
					}
					break;
				}
			}
		}

		private void WriteSimParameterValues(double normierung)
		{
			// convert results to sim output in sim dialog
			// Berechnung der Werte für die Simulationsmodelle
			// write standard parameters
			// T_LOOP_ACT
			double wert1 = this.Sequence.FittingResult.Th * 1000;
			// Th is written times 1000; the normierung argument, RatedTorque / omegaRated from
			// Analysis or the file's ratio from Import, scales only the mass values.
			this.Write(Step.IndexId2923Sub10, wert1);
			this.Write(Step.IndexId2923Sub11, this.Sequence.FittingResult.PolNullstellen.vorfaktor);
			this.Write(Step.IndexId2923Sub12, this.Sequence.FittingResult.Tsi * 1000000);      //microseconds
			this.Write(Step.IndexId2923Sub13, this.Sequence.FittingResult.T1 * 1000000);      //microseconds
			this.Write(Step.IndexId2923Sub14, this.Sequence.FittingResult.T2 * 1000000);      //microseconds
			// write poles and zeros
			wert1 = this.Sequence.FittingResult.PolNullstellen.Re_N1;
			// Four zeros go to Sub17 to Sub24 and four poles to Sub29 to Sub36; each NaN part is
			// written as 0.
			if (Double.IsNaN(wert1))
			{
				wert1 = 0.0;
			}
			this.Write(Step.IndexId2923Sub17, wert1);
			wert1 = this.Sequence.FittingResult.PolNullstellen.Im_N1;
			if (Double.IsNaN(wert1))
			{
				wert1 = 0.0;
			}
			this.Write(Step.IndexId2923Sub18, wert1);
			wert1 = this.Sequence.FittingResult.PolNullstellen.Re_N2;
			if (Double.IsNaN(wert1))
			{
				wert1 = 0.0;
			}
			this.Write(Step.IndexId2923Sub19, wert1);
			wert1 = this.Sequence.FittingResult.PolNullstellen.Im_N2;
			if (Double.IsNaN(wert1))
			{
				wert1 = 0.0;
			}
			this.Write(Step.IndexId2923Sub20, wert1);
			wert1 = this.Sequence.FittingResult.PolNullstellen.Re_N3;
			if (Double.IsNaN(wert1))
			{
				wert1 = 0.0;
			}
			this.Write(Step.IndexId2923Sub21, wert1);
			wert1 = this.Sequence.FittingResult.PolNullstellen.Im_N3;
			if (Double.IsNaN(wert1))
			{
				wert1 = 0.0;
			}
			this.Write(Step.IndexId2923Sub22, wert1);
			wert1 = this.Sequence.FittingResult.PolNullstellen.Re_N4;
			if (Double.IsNaN(wert1))
			{
				wert1 = 0.0;
			}
			this.Write(Step.IndexId2923Sub23, wert1);
			wert1 = this.Sequence.FittingResult.PolNullstellen.Im_N4;
			if (Double.IsNaN(wert1))
			{
				wert1 = 0.0;
			}
			this.Write(Step.IndexId2923Sub24, wert1);
			wert1 = this.Sequence.FittingResult.PolNullstellen.Re_P1;
			if (Double.IsNaN(wert1))
			{
				wert1 = 0.0;
			}
			this.Write(Step.IndexId2923Sub29, wert1);
			wert1 = this.Sequence.FittingResult.PolNullstellen.Im_P1;
			if (Double.IsNaN(wert1))
			{
				wert1 = 0.0;
			}
			this.Write(Step.IndexId2923Sub30, wert1);
			wert1 = this.Sequence.FittingResult.PolNullstellen.Re_P2;
			if (Double.IsNaN(wert1))
			{
				wert1 = 0.0;
			}
			this.Write(Step.IndexId2923Sub31, wert1);
			wert1 = this.Sequence.FittingResult.PolNullstellen.Im_P2;
			if (Double.IsNaN(wert1))
			{
				wert1 = 0.0;
			}
			this.Write(Step.IndexId2923Sub32, wert1);
			wert1 = this.Sequence.FittingResult.PolNullstellen.Re_P3;
			if (Double.IsNaN(wert1))
			{
				wert1 = 0.0;
			}
			this.Write(Step.IndexId2923Sub33, wert1);
			wert1 = this.Sequence.FittingResult.PolNullstellen.Im_P3;
			if (Double.IsNaN(wert1))
			{
				wert1 = 0.0;
			}
			this.Write(Step.IndexId2923Sub34, wert1);
			wert1 = this.Sequence.FittingResult.PolNullstellen.Re_P4;
			if (Double.IsNaN(wert1))
			{
				wert1 = 0.0;
			}
			this.Write(Step.IndexId2923Sub35, wert1);
			wert1 = this.Sequence.FittingResult.PolNullstellen.Im_P4;
			if (Double.IsNaN(wert1))
			{
				wert1 = 0.0;
			}
			this.Write(Step.IndexId2923Sub36, wert1);

			// EMS and ZMS parameters
			if (this.Sequence.FittingResult.Typ != FitErgebnis.DMS)
			{
				// T_LOAD_ACT
				wert1 = this.Sequence.FittingResult.TM;
				wert1 = wert1 * normierung * 10000; // convert to nm/(1/s) values and adjust scale factor to avoid precision problems
				if (Double.IsNaN(wert1))
				{
					wert1 = 0.0;
				}
				// One- and two-mass results both write TM and TL after scaling; Sub52, Sub55 and
				// Sub58 are cleared.
				this.Write(Step.IndexId2923Sub50, wert1);
				// T_PRE_ACT
				wert1 = this.Sequence.FittingResult.TL;
				wert1 = wert1 * normierung * 10000; // convert to nm/(1/s) values and adjust scale factor to avoid precision problems
				if (Double.IsNaN(wert1))
				{
					wert1 = 0.0;
				}
				this.Write(Step.IndexId2923Sub51, wert1);
				//JACT
				wert1 = 0.0;
				this.Write(Step.IndexId2923Sub52, wert1);
				//SPRING_SOFT
				wert1 = 0.0;
				this.Write(Step.IndexId2923Sub55, wert1);
				//TOTZEIT K_PRE ACT
				wert1 = 0.0;
				this.Write(Step.IndexId2923Sub58, wert1);
				// Optionale Parameter, Für EMS nicht definiert
				if (this.Sequence.FittingResult.Typ == FitErgebnis.EMS)
				{
					this.Write(Step.IndexId2923Sub54, 0.0);     //Mechanische Info1, defined undefined value
					this.Write(Step.IndexId2923Sub57, 0.0);     //Mechanische Info2, defined undefined value
				}
				else
				{
					// Mechanische Info1, bisher C
					if (Math.Abs(this.Sequence.FittingResult.TC) > Double.Epsilon)
					{
						// Sub54 gets normierung / TC, or 0 when TC is within Double.Epsilon of
						// zero; e.g. 0.0318 / 0.001 = 31.8. Sub57 gets D * normierung.
						wert1 = normierung / this.Sequence.FittingResult.TC;
					}
					else
					{
						wert1 = 0.0;
					}
					this.Write(Step.IndexId2923Sub54, wert1);
					// Mechanische Info2, bisher D
					wert1 = this.Sequence.FittingResult.D * normierung;
					this.Write(Step.IndexId2923Sub57, wert1);
				}
			}
			else // special handling for the Sim dialogs of a DMS
			{
				// A three-mass result is split into motor, middle and load inertia from the four
				// resonance frequencies, the total tmTotal = Th * normierung and the coefficients
				// D1, D2, DF1 and DF2.
				double tmTotal = this.Sequence.FittingResult.Th * normierung;
				double omegaMin1 = 2.0 * Math.PI * this.Sequence.FittingResult.Resonanz.Freq_min1;
				double omegaMin2 = 2.0 * Math.PI * this.Sequence.FittingResult.Resonanz.Freq_min2;
				double omegaMax1 = 2.0 * Math.PI * this.Sequence.FittingResult.Resonanz.Freq_max1;
				double omegaMax2 = 2.0 * Math.PI * this.Sequence.FittingResult.Resonanz.Freq_max2;
				double diffMax = omegaMax1 * omegaMax1 - omegaMax2 * omegaMax2;
				double diffMin = omegaMin1 * omegaMin1 - omegaMin2 * omegaMin2;

				IResult<IParameterResult> motorInertia = this.Read(Step.IndexId2910Sub1);
				// The starting motor inertia is the device parameter times 0.0001; the loop below
				// only rescales it.
				double jMotor = 0.0001 * Convert.ToDouble(motorInertia.ResultObject.ParameterValue.Value);
				double coupling = jMotor * (omegaMax1 * omegaMax1 + omegaMax2 * omegaMax2 - omegaMin1 * omegaMin1 - omegaMin2 * omegaMin2);
				double sumTerm = 0.5 * (omegaMax1 * omegaMax1 + omegaMax2 * omegaMax2 - coupling / jMotor);
				double prodTerm = 0.25 * jMotor * (diffMax * diffMax - diffMin * diffMin - coupling * coupling / (jMotor * jMotor)) / coupling;
				double jMiddle = coupling / (prodTerm + sumTerm);
				double jLoad = tmTotal - jMotor - jMiddle;
				sumTerm = this.Sequence.FittingResult.Koeffizient.D1 * omegaMax1;
				prodTerm = this.Sequence.FittingResult.Koeffizient.D2 * omegaMax2;
				double dampingAnti = (this.Sequence.FittingResult.Koeffizient.DF1 + this.Sequence.FittingResult.Koeffizient.DF2) * omegaMin1;
				double damping = 2.0 * jMotor * (sumTerm + prodTerm - dampingAnti);
				sumTerm = 2.0 * dampingAnti - damping / jMiddle;
				double dampingLoad = jMiddle * jLoad / (jMiddle + jLoad) * sumTerm;
				sumTerm = omegaMax1 * omegaMax1 + omegaMax2 * omegaMax2 - coupling * (jMotor + jMiddle) / (jMotor * jMiddle);
				double stiffness = sumTerm * jMiddle * jLoad / (jMiddle + jLoad);
				// The search drives jMiddle·jLoad/(coupling·stiffness) toward the fitted B4
				// coefficient.
				double deviation = jMiddle * jLoad / (coupling * stiffness) - this.Sequence.FittingResult.Koeffizient.B4;

				int count = 0;
				bool finished = false;
				// Each pass scales jMotor by 1.01 or 0.99 according to the sign of the deviation
				// and recomputes all derived values; the loop stops when the deviation stops
				// shrinking, is exactly zero, or the counter passes 1000.
				while (!finished)
				{
					if (deviation > Double.Epsilon)
					{
						jMotor = jMotor * 1.01f;
					}
					else if (deviation < -Double.Epsilon)
					{
						jMotor = jMotor * 0.99f;
					}
					else
					{
						finished = true;
					}

					coupling = jMotor * (omegaMax1 * omegaMax1 + omegaMax2 * omegaMax2 - omegaMin1 * omegaMin1 - omegaMin2 * omegaMin2);
					sumTerm = 0.5 * (omegaMax1 * omegaMax1 + omegaMax2 * omegaMax2 - coupling / jMotor);
					prodTerm = 0.25 * jMotor * (diffMax * diffMax - diffMin * diffMin - coupling * coupling / (jMotor * jMotor)) / coupling;
					jMiddle = coupling / (prodTerm + sumTerm);
					jLoad = tmTotal - jMotor - jMiddle;
					sumTerm = this.Sequence.FittingResult.Koeffizient.D1 * omegaMax1;
					prodTerm = this.Sequence.FittingResult.Koeffizient.D2 * omegaMax2;
					dampingAnti = (this.Sequence.FittingResult.Koeffizient.DF1 + this.Sequence.FittingResult.Koeffizient.DF2) * omegaMin1;
					damping = 2.0 * jMotor * (sumTerm + prodTerm - dampingAnti);
					sumTerm = 2.0 * dampingAnti - damping / jMiddle;
					dampingLoad = jMiddle * jLoad / (jMiddle + jLoad) * sumTerm;
					sumTerm = omegaMax1 * omegaMax1 + omegaMax2 * omegaMax2 - coupling * (jMotor + jMiddle) / (jMotor * jMiddle);
					stiffness = sumTerm * jMiddle * jLoad / (jMiddle + jLoad);
					double newDeviation = jMiddle * jLoad / (coupling * stiffness) - this.Sequence.FittingResult.Koeffizient.B4;

					if (Math.Abs(newDeviation) > Math.Abs(deviation) || count > 1000)
					{
						finished = true;
					}
					else
					{
						deviation = newDeviation;
					}
					count++;
				}

				//Ausgabe
				this.Write(Step.IndexId2923Sub50, jMotor * 10000.0);
				// Inertias are written times 10000; coupling, stiffness and both damping values
				// are written unscaled.
				this.Write(Step.IndexId2923Sub51, jMiddle * 10000.0);
				this.Write(Step.IndexId2923Sub52, jLoad * 10000.0);

				this.Write(Step.IndexId2923Sub54, coupling);
				this.Write(Step.IndexId2923Sub55, stiffness);
				this.Write(Step.IndexId2923Sub57, damping);
				this.Write(Step.IndexId2923Sub58, dampingLoad);
			}
		}

		/// <summary>
		/// Status is fixed at construction while Percentage can be set; with no equality override,
		/// two instances compare equal only when they are the same object.
		/// </summary>
		public class StateAndProgress
		{
			private int percentage;

			public StateAndProgress(Step.Status status)
			{
				this.Status = status;
				// A status-only state stores 0, which is still read as -1 when the status is
				// NotRunning.
				this.Percentage = 0;
			}

			public StateAndProgress(Step.Status status, int percentage)
			{
				this.Status = status;
				// Only the upper bound is clamped: 120 becomes 100, while -5 stays -5.
				this.Percentage = Math.Min(percentage, 100);
			}

			public Step.Status Status { get; }

			public int Percentage
			{
				get
				{
					// NotRunning reads -1 whatever was stored, which the constructor in
					// AnalysisOfMechanicsStep relies on for its idle state.
					if (this.Status == Step.Status.NotRunning)
					{
						return -1;
					}
					return this.percentage;
				}
				set
				{
					this.percentage = value;
				}
			}

			public override string ToString()
			{
				// Produces text like "[Status=Running, Percentage=27]".
				return string.Format("[{0}={1}, {2}={3}]", nameof(this.Status), this.Status, nameof(this.Percentage), this.Percentage);
			}
		}
	}
}
