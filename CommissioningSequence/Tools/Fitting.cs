using System;
using System.Linq;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;
using Complex = System.Numerics.Complex;

namespace CommissioningSequence.Tools
{
    /// <summary>
    /// Fits of models to a measured Bode plot: frequency in Hz, gain in dB, phase in degrees. Each fit is a
    /// Levenberg-Marquardt least-squares fit of the complex logarithm of model over measurement (gain error in
    /// neper, phase error in rad, free of the ±180° wrap), over the logarithms of the parameters, so that they
    /// stay positive. Points whose gain or phase is not finite are left out.
    /// Current loop: A(s) = e^(-s Tsi) / (1 + s T1 + s² T2²).
    /// Mechanics (speed over torque setpoint): A(s) · 1 / (s Th) · N(s) / D(s), with the current loop A fixed
    /// by the current-loop fit, and N, D of the resonances as in <see cref="Koeffizienten"/>.
    /// </summary>
    public static class Fitting
    {
        /// <summary>Phase of an output against its input in degrees, folded into -180° .. 180°.</summary>
        public static double CalculatePhase(double phaseInput, double phaseOutput)
        {
            var phase = Math.IEEERemainder(phaseOutput - phaseInput, 360.0);
            return phase <= -180.0 ? phase + 360.0 : phase;
        }

        /// <summary>Fits T1, T2 and the dead time Tsi of the closed current loop.</summary>
        public static FittingResult FitCTRL_PT2_mTz(double[] frequency, double[] gain, double[] phase)
        {
            var data = Measurement.Of(frequency, gain, phase);
            var fit = Minimize(data, (p, s) => CurrentLoop(s, p[0], p[1], p[2]), InitialCurrentLoop(data, data.Values));
            return new FittingResult { Typ = FitErgebnis.NON_MECHANIK, Converged = fit.Converged, T1 = fit.P[0], T2 = fit.P[1], Tsi = fit.P[2], Summe_h = fit.Sum };
        }

        /// <summary>
        /// Fits a one-mass system, a pure inertia with the time constant Th. The current loop in front of it
        /// is fitted along (T1, T2, Tsi of the result), so that it does not bend Th.
        /// </summary>
        public static FittingResult FitEMS1(double[] frequency, double[] gain, double[] phase)
        {
            var data = Measurement.Of(frequency, gain, phase);
            var th = LowFrequencyTh(data, data.Values);
            var loop = data.Values.Select((h, i) => h * new Complex(0, data.Omega[i] * th)).ToArray();
            var start = new[] { th }.Concat(InitialCurrentLoop(data, loop)).ToArray();
            var fit = Minimize(data, (p, s) => CurrentLoop(s, p[1], p[2], p[3]) / (s * p[0]), start);
            var result = new FittingResult { Typ = FitErgebnis.EMS, Converged = fit.Converged, Th = fit.P[0], T1 = fit.P[1], T2 = fit.P[2], Tsi = fit.P[3], Summe_h = fit.Sum };
            SetResonances(result, new double[0], new double[0], new double[0], new double[0]);
            return result;
        }

        /// <summary>
        /// Fits a two-mass system: motor TM and load TL coupled by a spring of compliance TC with damping D.
        /// It converges only where the data show an anti-resonance followed by a resonance of 3 dB or more, both in the
        /// measured range.
        /// </summary>
        public static FittingResult FitZMS1(double[] frequency, double[] gain, double[] phase, double T1, double T2, double Tsi)
        {
            var data = Measurement.Of(frequency, gain, phase);
            var result = new FittingResult { Typ = FitErgebnis.ZMS, T1 = T1, T2 = T2, Tsi = Tsi };
            var plant = data.Values.Select((h, i) => h / CurrentLoop(new Complex(0, data.Omega[i]), T1, T2, Tsi)).ToArray();
            var th = LowFrequencyTh(data, plant);
            var pair = FindResonance(data, plant.Select((c, i) => c.Magnitude * data.Omega[i] * th).ToArray());
            if (pair == null)
            {
                return result;
            }

            // Two-mass relations: anti-resonance² = 1 / (TL TC), resonance² = Th / (TL TC TM), and at the resonance
            // |N / D|² = 1 + TL³ / (TC D² Th TM).
            var tm = th * Math.Pow(pair.AntiResonance / pair.Resonance, 2);
            var tl = th - tm;
            var tc = 1.0 / (pair.AntiResonance * pair.AntiResonance * tl);
            var d = Math.Sqrt(tl * tl * tl / (tc * th * tm * Math.Max(pair.Peak * pair.Peak - 1.0, 1e-3)));
            var fit = Minimize(data, (p, s) => CurrentLoop(s, T1, T2, Tsi) / (s * (p[0] + p[1])) * TwoMass(s, p[0], p[1], p[2], p[3]), new[] { tm, tl, tc, d });
            result.TM = fit.P[0];
            result.TL = fit.P[1];
            result.Th = result.TM + result.TL;
            result.TC = fit.P[2];
            result.D = fit.P[3];
            result.Summe_h = fit.Sum;
            var zero = 1.0 / Math.Sqrt(result.TL * result.TC);
            var pole = zero * Math.Sqrt(result.Th / result.TM);
            var zeroDecay = result.D * result.TC / 2.0 * zero * zero;
            var poleDecay = result.D * result.TC / 2.0 * pole * pole;
            SetResonances(result, new[] { zero }, new[] { zeroDecay }, new[] { pole }, new[] { poleDecay });
            result.Converged = fit.Converged && data.Covers(zero) && data.Covers(pole) && Resonant(zero, zeroDecay, pole, poleDecay);
            return result;
        }

        /// <summary>
        /// Fits a three-mass system: two anti-resonances and two resonances. It starts from the two-mass fit and
        /// the resonance that this fit leaves in the data. It converges only where both pairs lie in the measured range,
        /// anti-resonances and resonances alternate, and each resonance is 3 dB or more.
        /// </summary>
        public static FittingResult FitDMS1(double[] frequency, double[] gain, double[] phase, double T1, double T2, double Tsi)
        {
            var data = Measurement.Of(frequency, gain, phase);
            var result = new FittingResult { Typ = FitErgebnis.DMS, T1 = T1, T2 = T2, Tsi = Tsi };
            var twoMass = FitZMS1(frequency, gain, phase, T1, T2, Tsi);
            if (!twoMass.Converged)
            {
                return result;
            }

            Func<Complex, Complex> twoMassModel = s => CurrentLoop(s, T1, T2, Tsi) / (s * twoMass.Th) * TwoMass(s, twoMass.TM, twoMass.TL, twoMass.TC, twoMass.D);
            var pair = FindResonance(data, data.Values.Select((h, i) => (h / twoMassModel(new Complex(0, data.Omega[i]))).Magnitude).ToArray());
            if (pair == null)
            {
                return result;
            }

            // Parameters: Th, then per pair the anti-resonance and the resonance in rad/s with their damping ratios.
            var damping = Math.Max(Math.Abs(1.0 - Math.Pow(pair.Resonance / pair.AntiResonance, 2)) / (2.0 * pair.Peak), 0.01);
            var first = twoMass.Koeffizient;
            var start = new[]
            {
                twoMass.Th,
                1.0 / Math.Sqrt(first.B2), first.DF1, 1.0 / Math.Sqrt(first.A2), first.D1,
                pair.AntiResonance, damping, pair.Resonance, damping
            };
            var fit = Minimize(data, (p, s) => CurrentLoop(s, T1, T2, Tsi) / (s * p[0]) * Quadratic(s, p[1], p[2]) * Quadratic(s, p[5], p[6]) / (Quadratic(s, p[3], p[4]) * Quadratic(s, p[7], p[8])), start);
            var p9 = fit.P;
            result.Th = p9[0];
            result.Summe_h = fit.Sum;
            var zeros = new[] { p9[1], p9[5] };
            var poles = new[] { p9[3], p9[7] };
            var zeroDecay = new[] { p9[2] * p9[1], p9[6] * p9[5] };
            var poleDecay = new[] { p9[4] * p9[3], p9[8] * p9[7] };
            Array.Sort(zeros, zeroDecay);
            Array.Sort(poles, poleDecay);
            SetResonances(result, zeros, zeroDecay, poles, poleDecay);
            result.Converged = fit.Converged && zeros.Concat(poles).All(data.Covers) && poles[0] < zeros[1]
                && Resonant(zeros[0], zeroDecay[0], poles[0], poleDecay[0]) && Resonant(zeros[1], zeroDecay[1], poles[1], poleDecay[1]);
            return result;
        }

        /// <summary>
        /// Whether an anti-resonance and a resonance (rad/s, with their decay rates) make a resonance of the mechanics:
        /// the anti-resonance below, and the gain raised by 3 dB or more at the resonance.
        /// </summary>
        private static bool Resonant(double zero, double zeroDecay, double pole, double poleDecay)
        {
            var s = new Complex(0, pole);
            return zero < pole && (Quadratic(s, zero, zeroDecay / zero) / Quadratic(s, pole, poleDecay / pole)).Magnitude >= Math.Sqrt(2.0);
        }

        private static Complex CurrentLoop(Complex s, double t1, double t2, double tsi)
        {
            return Complex.Exp(-s * tsi) / (1.0 + s * t1 + s * s * t2 * t2);
        }

        /// <summary>N(s) / D(s) of two masses, normalised to 1 at s = 0.</summary>
        private static Complex TwoMass(Complex s, double tm, double tl, double tc, double d)
        {
            return (1.0 + s * d * tc + s * s * tl * tc) / (1.0 + s * d * tc + s * s * tl * tc * tm / (tm + tl));
        }

        /// <summary>1 + 2 ζ s / ω + s² / ω², normalised to 1 at s = 0.</summary>
        private static Complex Quadratic(Complex s, double omega, double zeta)
        {
            var x = s / omega;
            return 1.0 + 2.0 * zeta * x + x * x;
        }

        /// <summary>
        /// Sets Koeffizient, Resonanz and PolNullstellen from the anti-resonances and resonances in rad/s and their
        /// decay rates (damping ratio times frequency), as many of each and at most two, in rising order; result.Th is set.
        /// </summary>
        private static void SetResonances(FittingResult result, double[] zeros, double[] zeroDecay, double[] poles, double[] poleDecay)
        {
            var numerator = Polynomial(zeros, zeroDecay);
            var denominator = Polynomial(poles, poleDecay);
            var roots = new double[16];
            for (var i = 0; i < 16; i++)
            {
                roots[i] = double.NaN;
            }

            // Re_N1, Im_N1, Re_N2, Im_N2, ... in the order of the fields below, a conjugate pair for each resonance.
            for (var i = 0; i < zeros.Length; i++)
            {
                Roots(zeros[i], zeroDecay[i], roots, 4 * i);
            }

            for (var i = 0; i < poles.Length; i++)
            {
                Roots(poles[i], poleDecay[i], roots, 8 + 4 * i);
            }

            result.Koeffizient = new Koeffizienten
            {
                B1 = numerator[1], B2 = numerator[2], B3 = numerator[3], B4 = numerator[4],
                A1 = denominator[1], A2 = denominator[2], A3 = denominator[3], A4 = denominator[4],
                DF1 = zeros.Length > 0 ? zeroDecay[0] / zeros[0] : 0.0, DF2 = zeros.Length > 1 ? zeroDecay[1] / zeros[1] : 0.0,
                D1 = poles.Length > 0 ? poleDecay[0] / poles[0] : 0.0, D2 = poles.Length > 1 ? poleDecay[1] / poles[1] : 0.0
            };
            result.Resonanz = new Resonanzen
            {
                Freq_min1 = zeros.Length > 0 ? zeros[0] / (2.0 * Math.PI) : 0.0, Freq_min2 = zeros.Length > 1 ? zeros[1] / (2.0 * Math.PI) : 0.0,
                Freq_max1 = poles.Length > 0 ? poles[0] / (2.0 * Math.PI) : 0.0, Freq_max2 = poles.Length > 1 ? poles[1] / (2.0 * Math.PI) : 0.0
            };
            result.PolNullstellen = new Pol_Nullstellen
            {
                Re_N1 = roots[0], Im_N1 = roots[1], Re_N2 = roots[2], Im_N2 = roots[3],
                Re_N3 = roots[4], Im_N3 = roots[5], Re_N4 = roots[6], Im_N4 = roots[7],
                Re_P1 = roots[8], Im_P1 = roots[9], Re_P2 = roots[10], Im_P2 = roots[11],
                Re_P3 = roots[12], Im_P3 = roots[13], Re_P4 = roots[14], Im_P4 = roots[15],
                vorfaktor = numerator[2 * zeros.Length] / (denominator[2 * poles.Length] * result.Th)
            };
        }

        /// <summary>Coefficients 1, c1 .. c4 of Π (1 + 2 decay s / ω² + s² / ω²).</summary>
        private static double[] Polynomial(double[] omega, double[] decay)
        {
            var c = new double[5];
            c[0] = 1.0;
            for (var i = 0; i < omega.Length; i++)
            {
                var b = 2.0 * decay[i] / (omega[i] * omega[i]);
                var a = 1.0 / (omega[i] * omega[i]);
                for (var k = 4; k >= 1; k--)
                {
                    c[k] += b * c[k - 1] + (k >= 2 ? a * c[k - 2] : 0.0);
                }
            }

            return c;
        }

        /// <summary>Roots of s² + 2 decay s + ω²: a conjugate pair, or two real roots (imaginary parts 0).</summary>
        private static void Roots(double omega, double decay, double[] roots, int index)
        {
            var root = Complex.Sqrt(decay * decay - omega * omega);
            roots[index] = (-decay + root).Real;
            roots[index + 1] = (-decay + root).Imaginary;
            roots[index + 2] = (-decay - root).Real;
            roots[index + 3] = (-decay - root).Imaginary;
        }

        /// <summary>Th of an inertia from the gain of the lowest tenth of the points, where the current loop still passes all.</summary>
        private static double LowFrequencyTh(Measurement data, Complex[] values)
        {
            var count = Math.Max(1, data.Omega.Length / 10);
            return data.Omega.Length == 0 ? double.NaN : Math.Exp(-Enumerable.Range(0, count).Average(i => Math.Log(data.Omega[i] * values[i].Magnitude)));
        }

        /// <summary>Start values T1, T2, Tsi of the current loop: the best of a coarse grid over the data given.</summary>
        private static double[] InitialCurrentLoop(Measurement data, Complex[] values)
        {
            double[] best = null;
            var bestSum = double.PositiveInfinity;
            foreach (var t2 in Enumerable.Range(0, 13).Select(i => 1e-5 * Math.Pow(10, i / 4.0)))
            {
                foreach (var zeta in new[] { 0.25, 0.5, 0.7, 1.0, 1.5, 2.5 })
                {
                    foreach (var tsi in Enumerable.Range(0, 7).Select(i => 1e-6 * Math.Pow(10, i / 2.0)))
                    {
                        var sum = Enumerable.Range(0, values.Length).Sum(i => Complex.Log(CurrentLoop(new Complex(0, data.Omega[i]), 2.0 * zeta * t2, t2, tsi) / values[i]).Magnitude);
                        if (sum < bestSum)
                        {
                            bestSum = sum;
                            best = new[] { 2.0 * zeta * t2, t2, tsi };
                        }
                    }
                }
            }

            return best;
        }

        private class ResonancePair
        {
            public double AntiResonance;
            public double Resonance;
            public double Peak;
        }

        /// <summary>
        /// The anti-resonance and resonance (rad/s) in a gain curve that is 1 away from them: its lowest point and the
        /// highest point above it, both inside the curve and at least 3 dB apart. Peak is the gain at the resonance.
        /// </summary>
        private static ResonancePair FindResonance(Measurement data, double[] gain)
        {
            var n = gain.Length;
            var low = Enumerable.Range(1, Math.Max(n - 2, 0)).OrderBy(i => gain[i]).FirstOrDefault();
            if (low == 0 || low >= n - 2)
            {
                return null;
            }

            var high = Enumerable.Range(low + 1, n - low - 2).OrderByDescending(i => gain[i]).First();
            if (gain[high] < Math.Sqrt(2.0) * gain[low])
            {
                return null;
            }

            return new ResonancePair { AntiResonance = data.Omega[low], Resonance = data.Omega[high], Peak = gain[high] };
        }

        private class Measurement
        {
            public double[] Omega;
            public Complex[] Values;

            public static Measurement Of(double[] frequency, double[] gain, double[] phase)
            {
                var points = Enumerable.Range(0, frequency.Length)
                    .Where(i => frequency[i] > 0 && !double.IsNaN(gain[i]) && !double.IsInfinity(gain[i]) && !double.IsNaN(phase[i]) && !double.IsInfinity(phase[i]))
                    .ToArray();
                return new Measurement
                {
                    Omega = points.Select(i => 2.0 * Math.PI * frequency[i]).ToArray(),
                    Values = points.Select(i => Complex.FromPolarCoordinates(Math.Pow(10, gain[i] / 20.0), phase[i] * Math.PI / 180.0)).ToArray()
                };
            }

            /// <summary>Whether a frequency in rad/s lies in the measured range.</summary>
            public bool Covers(double omega)
            {
                return this.Omega.Length > 0 && omega >= this.Omega.Min() && omega <= this.Omega.Max();
            }
        }

        private class Fit
        {
            public double[] P;
            public double Sum;
            public bool Converged;
        }

        /// <summary>
        /// Least-squares fit of model(p, s) to the measurement over the logarithms of the positive parameters p.
        /// Converged: the minimizer stopped at a minimum with finite parameters.
        /// </summary>
        private static Fit Minimize(Measurement data, Func<double[], Complex, Complex> model, double[] start)
        {
            var n = data.Omega.Length;
            Func<Vector<double>, Vector<double>, Vector<double>> residuals = (logP, x) =>
            {
                var p = logP.Select(v => Math.Exp(v)).ToArray();
                var r = Vector<double>.Build.Dense(2 * n);
                for (var i = 0; i < n; i++)
                {
                    var e = Complex.Log(model(p, new Complex(0, data.Omega[i])) / data.Values[i]);
                    r[2 * i] = e.Real;
                    r[2 * i + 1] = e.Imaginary;
                }

                return r;
            };
            var fit = new Fit { P = start, Sum = double.NaN };
            if (n == 0 || start.Any(v => !(v > 0) || double.IsInfinity(v)))
            {
                return fit;
            }

            var points = Vector<double>.Build.Dense(2 * n, i => i);
            var objective = ObjectiveFunction.NonlinearModel(residuals, points, Vector<double>.Build.Dense(2 * n), null, 2);
            try
            {
                var minimum = new LevenbergMarquardtMinimizer(1e-3, 1e-12, 1e-12, 1e-14, 1000).FindMinimum(objective, start.Select(v => Math.Log(v)).ToArray());
                fit.P = minimum.MinimizingPoint.Select(v => Math.Exp(v)).ToArray();
                fit.Sum = residuals(minimum.MinimizingPoint, points).Sum(v => v * v);
                fit.Converged = minimum.ReasonForExit != ExitCondition.ExceedIterations && minimum.ReasonForExit != ExitCondition.InvalidValues
                    && fit.P.All(v => v > 0 && !double.IsInfinity(v)) && !double.IsNaN(fit.Sum);
            }
            catch (Exception e) when (e is OptimizationException || e is NonConvergenceException || e is ArithmeticException || e is ArgumentException)
            {
                // The minimizer reports some failed searches (too many iterations, values that are not finite) by an exception.
            }

            return fit;
        }
    }
}
