using System;
using System.Linq;
using MathNet.Numerics.IntegralTransforms;
using Complex = System.Numerics.Complex;

namespace CommissioningSequence.Tools
{
    /// <summary>One-sided spectrum: amplitude and phase (degrees, of a cosine) of bins 0 .. N/2 - 1.</summary>
    public class FourierResult
    {
        public double[] AbsoluteValues { get; set; }
        public double[] Phasing { get; set; }
    }

    public static class FourierAnalysis
    {
        /// <summary>
        /// Spectrum of a recording of N samples: bin k lies at k / (N · sample time), its value is the amplitude of
        /// that frequency in the signal (the mean for bin 0) and its phase in degrees.
        /// </summary>
        public static FourierResult AnalyseFast(double[] signal)
        {
            var n = signal.Length;
            var spectrum = signal.Select(x => new Complex(x, 0)).ToArray();
            Fourier.Forward(spectrum, FourierOptions.Matlab);
            var half = n / 2;
            var result = new FourierResult { AbsoluteValues = new double[half], Phasing = new double[half] };
            for (var k = 0; k < half; k++)
            {
                result.AbsoluteValues[k] = spectrum[k].Magnitude * (k == 0 ? 1.0 : 2.0) / n;
                result.Phasing[k] = spectrum[k].Phase * 180.0 / Math.PI;
            }

            return result;
        }
    }
}
