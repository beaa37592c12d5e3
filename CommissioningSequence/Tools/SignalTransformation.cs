using System;

namespace CommissioningSequence.Tools
{
    public static class SignalTransformation
    {
        /// <summary>
        /// Three-point running median from firstIndex on: a single spike (a bin that a rectangle excitation leaves
        /// nearly empty) is removed, while a step such as a phase jump of 360° stays where it is. The values before
        /// firstIndex and the last value are kept.
        /// </summary>
        public static double[] Smooth(double[] values, int firstIndex)
        {
            var smoothed = (double[])values.Clone();
            for (var i = Math.Max(firstIndex, 1); i < values.Length - 1; i++)
            {
                double a = values[i - 1], b = values[i], c = values[i + 1];
                smoothed[i] = Math.Max(Math.Min(a, b), Math.Min(Math.Max(a, b), c));
            }

            return smoothed;
        }
    }
}
