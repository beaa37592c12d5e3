using System;
using Lanrovel.Implementations.ProjectManager;

namespace Lanrovel.Engineering.DeviceI500.Strategies
{
    /// <summary>
    /// Tells the i500 devices by their encoded type, laid out as the Firmware Loader builds it:
    /// "IOFW5", the product digit, the control type (A or B), the series letter and the family,
    /// e.g. "IOFW51AR10". The i500 Motec is the series M.
    /// </summary>
    public static class EncodedTypeEquatorI500
    {
        private const string I500Prefix = "IOFW5";
        private const int SeriesPosition = 7;

        /// <summary>Whether the context is a device of the i500 family other than the Motec.</summary>
        public static bool Isi500(this object context)
        {
            string encodedType = EncodedTypeOf(context);
            return encodedType != null && !IsMotec(encodedType);
        }

        public static bool Isi500Motec(this object context)
        {
            string encodedType = EncodedTypeOf(context);
            return encodedType != null && IsMotec(encodedType);
        }

        /// <summary>The encoded type of an i500 device; null for any other context.</summary>
        private static string EncodedTypeOf(object context)
        {
            string encodedType = (context as ProjectDevice)?.EncodedType;
            return encodedType != null && encodedType.StartsWith(I500Prefix, StringComparison.OrdinalIgnoreCase) ? encodedType : null;
        }

        private static bool IsMotec(string encodedType)
        {
            return encodedType.Length > SeriesPosition && char.ToUpperInvariant(encodedType[SeriesPosition]) == 'M';
        }
    }
}
