using System;

namespace CommissioningSequence.Tools
{
    public static class Constants
    {
        /// <summary>Bin width in Hz of the long scope recording: 65536 samples of 62.5 µs.</summary>
        private const double LongRecordingBinWidth = 1e6 / 62.5 / 65536;

        /// <summary>
        /// The 256 frequencies in Hz at which the Bode plot of the long scope recording is taken, from 0.98 Hz to
        /// 2000 Hz: logarithmically spaced, each on its own bin of that recording (bins 4 to 8192).
        /// </summary>
        public static readonly double[] Frequenzvektor = CreateFrequenzvektor();

        private static double[] CreateFrequenzvektor()
        {
            var frequencies = new double[256];
            var bin = 0.0;
            for (var i = 0; i < frequencies.Length; i++)
            {
                bin = Math.Max(bin + 1, Math.Round(4.0 * Math.Pow(2048.0, i / 255.0)));
                frequencies[i] = bin * LongRecordingBinWidth;
            }

            return frequencies;
        }
    }
}
