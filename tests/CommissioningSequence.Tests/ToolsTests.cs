/*
 * Checks the numeric tools that the steps use, on synthetic data whose parameters are known. Bode
 * turns a transfer function into frequency, gain and phase rows. CurrentLoop and Pair build a
 * current loop with dead time and second-order pairs, and each fit must recover the constants the
 * data were built from. Other tests cover the FFT of a known cosine, fits with non-finite or
 * all-NaN points, models that converge only where their resonances are present, phase folding,
 * smoothing, and the layout of Constants.Frequenzvektor.
 */
using System;
using System.Linq;
using System.Numerics;
using CommissioningSequence.Tools;
using Xunit;

namespace CommissioningSequence.Tests
{
    public class ToolsTests
    {
        // Current loop of the mechanics data: T1 = 200 µs, T2 = 150 µs, dead time 120 µs.
        private const double T1 = 2e-4, T2 = 1.5e-4, Tsi = 1.2e-4;

        /// <summary>Gain (dB) and phase (°, folded as the steps fold it) of a model at the given frequencies in Hz.</summary>
        private static double[][] Bode(double[] frequency, Func<Complex, Complex> model)
        {
            // Each frequency f becomes s = j · 2πf.
            var values = frequency.Select(f => model(new Complex(0, 2 * Math.PI * f))).ToArray();
            // Returns three rows: the frequencies, 20 · log10 |H| in dB, and Complex.Phase in
            // degrees, which lies between -180 and 180.
            return new[] { frequency, values.Select(v => 20 * Math.Log10(v.Magnitude)).ToArray(), values.Select(v => v.Phase * 180 / Math.PI).ToArray() };
        }

        /// <summary>
        /// A second-order lag 1 / (1 + sT1 + s²T2²) with dead time Tsi. Its gain at s = 0 is 1, or
        /// 0 dB.
        /// </summary>
        private static Complex CurrentLoop(Complex s) => Complex.Exp(-s * Tsi) / (1 + s * T1 + s * s * T2 * T2);

        /// <summary>
        /// With ω = 2π · hz this is 1 + 2ζs/ω + s²/ω². As a numerator it gives a dip at hz, and as
        /// a denominator a peak, both damped by zeta.
        /// </summary>
        private static Complex Pair(Complex s, double hz, double zeta) => 1 + 2 * zeta * s / (2 * Math.PI * hz) + s * s / Math.Pow(2 * Math.PI * hz, 2);

        /// <summary>
        /// 2048 samples of 62.5 µs span 0.128 s, and 1 / 0.128 = 7.8125 Hz. The 256 points run from
        /// 7.8125 Hz to 2000 Hz.
        /// </summary>
        private static readonly double[] CurrentLoopFrequency = Enumerable.Range(1, 256).Select(k => k * 7.8125).ToArray();

        [Fact]
        public void FourierAnalysisOfAKnownSignalGivesItsFrequencyAmplitudeAndPhase()
        {
            // 2048 samples of 62.5 µs, as the current-controller step records them: bin 24 is 24 · 7.8125 Hz.
            var signal = Enumerable.Range(0, 2048).Select(n => 0.5 + 2.0 * Math.Cos(2 * Math.PI * 187.5 * n * 62.5e-6 + Math.PI / 6)).ToArray();

            // The spectrum holds half as many values as there are samples: 2048 samples give 1024.
            var spectrum = FourierAnalysis.AnalyseFast(signal);

            Assert.Equal(1024, spectrum.AbsoluteValues.Length);
            // The search starts at bin 1 so the constant part in bin 0 is left out.
            var peak = Enumerable.Range(1, 1023).OrderByDescending(k => spectrum.AbsoluteValues[k]).First();
            // 1e6 / 62.5 = 16000 Hz sample rate, and 16000 / 2048 = 7.8125 Hz per bin. Bin 24
            // gives 24 · 7.8125 = 187.5 Hz.
            Assert.Equal(187.5, peak * 1e6 / 62.5 / (2.0 * spectrum.AbsoluteValues.Length), 9);
            Assert.Equal(2.0, spectrum.AbsoluteValues[peak], 9);
            // π/6 in the signal is 30°, so the phase is given in degrees.
            Assert.Equal(30.0, spectrum.Phasing[peak], 6);
            // Bin 0 holds the mean 0.5 itself, not a doubled value.
            Assert.Equal(0.5, spectrum.AbsoluteValues[0], 9);
        }

        [Fact]
        public void FitOfCurrentLoopDataGivesItsParameters()
        {
            var bode = Bode(CurrentLoopFrequency, CurrentLoop);

            var fit = Fitting.FitCTRL_PT2_mTz(bode[0], bode[1], bode[2]);

            Assert.True(fit.Converged);
            // A current-loop fit is typed NON_MECHANIK, not as any mass model.
            Assert.Equal(FitErgebnis.NON_MECHANIK, fit.Typ);
            Assert.Equal(T1, fit.T1, 9);
            Assert.Equal(T2, fit.T2, 9);
            Assert.Equal(Tsi, fit.Tsi, 9);
        }

        [Fact]
        public void FitLeavesOutPointsThatAreNotFinite()
        {
            // A zero input bin gives an infinite gain, as the step's comment says, and its phase may be NaN.
            var bode = Bode(CurrentLoopFrequency, CurrentLoop);
            // The bad gain and the bad phase sit at different indices, so two separate points must
            // be dropped.
            bode[1][10] = double.PositiveInfinity;
            bode[2][20] = double.NaN;

            var fit = Fitting.FitCTRL_PT2_mTz(bode[0], bode[1], bode[2]);

            Assert.True(fit.Converged);
            Assert.Equal(T2, fit.T2, 9);
        }

        [Fact]
        public void FitOfDataWithoutValidPointsDoesNotConverge()
        {
            // With no usable point, none of the three fits may converge.
            var nan = Enumerable.Repeat(double.NaN, 256).ToArray();

            Assert.False(Fitting.FitCTRL_PT2_mTz(CurrentLoopFrequency, nan, nan).Converged);
            Assert.False(Fitting.FitEMS1(CurrentLoopFrequency, nan, nan).Converged);
            Assert.False(Fitting.FitDMS1(CurrentLoopFrequency, nan, nan, T1, T2, Tsi).Converged);
        }

        [Fact]
        public void FitOfOneMassDataGivesItsTimeConstant()
        {
            // An integrator 1 / (s · 0.05) after the current loop is one rigid mass with Th = 0.05
            // s.
            var bode = Bode(Constants.Frequenzvektor, s => CurrentLoop(s) / (s * 0.05));

            var fit = Fitting.FitEMS1(bode[0], bode[1], bode[2]);

            Assert.True(fit.Converged);
            Assert.Equal(FitErgebnis.EMS, fit.Typ);
            Assert.Equal(0.05, fit.Th, 7);
            // The prefactor is 1 / Th = 20.
            Assert.Equal(20.0, fit.PolNullstellen.vorfaktor, 5);
            // A single mass has no complex pole, so Im_P1 is NaN.
            Assert.True(double.IsNaN(fit.PolNullstellen.Im_P1));
        }

        [Fact]
        public void FitOfTwoMassDataGivesItsParameters()
        {
            // Motor 10 ms, load 20 ms: anti-resonance 150 Hz, resonance 150 · √3 Hz, damping ratio 0.05 at the anti-resonance.
            double tm = 0.01, tl = 0.02, th = tm + tl, omega = 2 * Math.PI * 150, tc = 1 / (omega * omega * tl), d = 0.1 / (tc * omega);
            var bode = Bode(Constants.Frequenzvektor, s => CurrentLoop(s) / (s * th) * (1 + s * d * tc + s * s * tl * tc) / (1 + s * d * tc + s * s * tl * tc * tm / th));

            var fit = Fitting.FitZMS1(bode[0], bode[1], bode[2], T1, T2, Tsi);

            Assert.True(fit.Converged);
            Assert.Equal(FitErgebnis.ZMS, fit.Typ);
            Assert.Equal(tm, fit.TM, 7);
            Assert.Equal(tl, fit.TL, 7);
            Assert.Equal(th, fit.Th, 7);
            Assert.Equal(tc, fit.TC, 9);
            Assert.Equal(d, fit.D, 4);
            Assert.Equal(150.0, fit.Resonanz.Freq_min1, 4);
            Assert.Equal(150.0 * Math.Sqrt(3), fit.Resonanz.Freq_max1, 4);
            // The high-frequency gain follows the motor alone: 1/tm = 100.
            Assert.Equal(1 / tm, fit.PolNullstellen.vorfaktor, 4);
            // The analysis of mechanics takes two NaN poles for two masses (Pruefe_Polstellen).
            Assert.True(double.IsNaN(fit.PolNullstellen.Im_P3) && double.IsNaN(fit.PolNullstellen.Im_P4));
            // The resonance damping is ζ_r = d · tc · ω√3 / 2 = 0.05√3. The pole's imaginary part
            // is therefore ω√3 · √(1 − 0.05² · 3).
            Assert.Equal(2 * Math.PI * 150.0 * Math.Sqrt(3) * Math.Sqrt(1 - 0.05 * 0.05 * 3), Math.Abs(fit.PolNullstellen.Im_P1), 3);
        }

        [Fact]
        public void FitOfThreeMassDataGivesItsResonances()
        {
            // Two dips at 80 and 400 Hz over two peaks at 120 and 600 Hz, each with its own
            // damping.
            var bode = Bode(Constants.Frequenzvektor, s => CurrentLoop(s) / (s * 0.05) * Pair(s, 80, 0.05) * Pair(s, 400, 0.03) / (Pair(s, 120, 0.04) * Pair(s, 600, 0.02)));

            var fit = Fitting.FitDMS1(bode[0], bode[1], bode[2], T1, T2, Tsi);

            Assert.True(fit.Converged);
            Assert.Equal(FitErgebnis.DMS, fit.Typ);
            Assert.Equal(0.05, fit.Th, 7);
            Assert.Equal(80.0, fit.Resonanz.Freq_min1, 4);
            Assert.Equal(120.0, fit.Resonanz.Freq_max1, 4);
            Assert.Equal(400.0, fit.Resonanz.Freq_min2, 4);
            Assert.Equal(600.0, fit.Resonanz.Freq_max2, 4);
            // D1 matches the damping of the 120 Hz peak, and DF2 matches that of the 400 Hz dip.
            Assert.Equal(0.04, fit.Koeffizient.D1, 5);
            Assert.Equal(0.03, fit.Koeffizient.DF2, 5);
            // B4 is the s⁴ coefficient of the numerator, 1 / ((2π·80)² (2π·400)²), and (4π² · 80 ·
            // 400)² is its inverse.
            Assert.Equal(1.0, fit.Koeffizient.B4 * Math.Pow(4 * Math.PI * Math.PI * 80 * 400, 2), 5);
        }

        [Fact]
        public void MassModelsConvergeOnlyWhereTheDataShowTheirResonances()
        {
            // The analysis of mechanics picks the model by the smaller error, so a model whose resonance the data
            // do not hold must not converge.
            var oneMass = Bode(Constants.Frequenzvektor, s => CurrentLoop(s) / (s * 0.05));
            // One dip at 150 Hz and one peak at 260 Hz: two-mass data with no second pair.
            var twoMass = Bode(Constants.Frequenzvektor, s => CurrentLoop(s) / (s * 0.05) * Pair(s, 150, 0.05) / Pair(s, 260, 0.08));

            Assert.False(Fitting.FitZMS1(oneMass[0], oneMass[1], oneMass[2], T1, T2, Tsi).Converged);
            Assert.True(Fitting.FitZMS1(twoMass[0], twoMass[1], twoMass[2], T1, T2, Tsi).Converged);
            Assert.False(Fitting.FitDMS1(twoMass[0], twoMass[1], twoMass[2], T1, T2, Tsi).Converged);
        }

        [Fact]
        public void CalculatePhaseFoldsTheDifferenceIntoOneTurn()
        {
            // The result is the second phase minus the first, folded into (-180, 180]. For
            // example, -170 − 170 = -340 becomes 20, and -90 − 90 = -180 becomes 180.
            Assert.Equal(20.0, Fitting.CalculatePhase(170.0, -170.0), 9);
            Assert.Equal(-20.0, Fitting.CalculatePhase(-170.0, 170.0), 9);
            Assert.Equal(180.0, Fitting.CalculatePhase(90.0, -90.0), 9);
        }

        [Fact]
        public void SmoothRemovesASpikeAndKeepsAPhaseJump()
        {
            var phase = new[] { -170.0, -172.0, 40.0, -176.0, -178.0, 179.0, 177.0 };

            var smoothed = SignalTransformation.Smooth(phase, 0);

            // The spike 40 at index 2 is replaced, while the jump from the -170s to the 170s
            // survives as -176 → 177.
            Assert.Equal(new[] { -170.0, -170.0, -172.0, -176.0, -176.0, 177.0, 177.0 }, smoothed);
            // With 3 as the second argument, the first three values come back unchanged, spike
            // included.
            Assert.Equal(phase.Take(3), SignalTransformation.Smooth(phase, 3).Take(3));
        }

        [Fact]
        public void FrequenzvektorLiesOnDistinctBinsOfTheLongRecording()
        {
            // The analysis of mechanics reads the long recording (65536 samples of 62.5 µs) at bin Frequenzvektor[i] / 0.244140625.
            var bins = Constants.Frequenzvektor.Select(f => f / 0.244140625).ToArray();

            Assert.Equal(256, bins.Length);
            Assert.All(bins, b => Assert.Equal(Math.Round(b), b));
            Assert.True(bins.Zip(bins.Skip(1), (a, b) => b > a).All(rising => rising));
            // Every bin must lie above the constant bin 0 and below 32768, half of 65536.
            Assert.InRange(bins.Last(), 1, 32767);
        }
    }
}
