namespace Soltano.Protocol.Gci
{
    /// <summary> GCI states of the device (P0, 16 bit) </summary>
    public class GciErr
    {
        public const uint NoError = 0;

        /// <summary> the block service asked for is switched off in the device </summary>
        public const uint ParTerminalDisabled = 0x900B;

        /// <summary>
        /// True for a state the device reports for the parameter itself (16-bit codes); the
        /// driver's own codes, such as a slot that does not match its request, are wider.
        /// </summary>
        public static bool IsDeviceParameterError(uint err) => err != NoError && err <= 0xFFFF;
    }
}
