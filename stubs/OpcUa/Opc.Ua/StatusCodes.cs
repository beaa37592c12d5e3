// Stand-in for the status codes and service errors of the OPC UA stack (namespace Opc.Ua). The
// numeric values are those of the OPC UA specification; a code is bad when its top bit is set.
using System;
using System.Linq;

namespace Opc.Ua
{
    public static class StatusCodes
    {
        public const uint Good = 0x00000000;
        public const uint BadEncodingLimitsExceeded = 0x80080000;
        public const uint BadCertificateUntrusted = 0x801A0000;
        public const uint BadUserAccessDenied = 0x801F0000;
        public const uint BadIdentityTokenInvalid = 0x80200000;
        public const uint BadNoCommunication = 0x80310000;
        public const uint BadNodeIdUnknown = 0x80340000;
        public const uint BadAttributeIdInvalid = 0x80350000;
        public const uint BadNotFound = 0x803E0000;
        public const uint BadSecurityModeRejected = 0x80540000;
        public const uint BadTooManySessions = 0x80560000;
        public const uint BadBrowseNameDuplicated = 0x80610000;
        public const uint BadTypeMismatch = 0x80740000;
        public const uint BadMethodInvalid = 0x80750000;
        public const uint BadSecureChannelClosed = 0x80860000;
        public const uint BadDeviceFailure = 0x808B0000;
        public const uint BadInvalidArgument = 0x80AB0000;
        public const uint BadMaxConnectionsReached = 0x80B70000;

        /// <summary>The symbolic name of a code, or its number in hexadecimal.</summary>
        internal static string GetName(uint code)
        {
            var field = typeof(StatusCodes).GetFields().FirstOrDefault(f => (uint)f.GetValue(null) == code);
            return field?.Name ?? "0x" + code.ToString("X8");
        }
    }

    public struct StatusCode
    {
        public StatusCode(uint code)
        {
            Code = code;
        }

        public uint Code { get; }

        public static bool IsBad(StatusCode code) => (code.Code & 0x80000000) != 0;

        public static bool IsGood(StatusCode code) => (code.Code & 0xC0000000) == 0;

        public static implicit operator StatusCode(uint code) => new StatusCode(code);

        public static bool operator ==(StatusCode a, StatusCode b) => a.Code == b.Code;

        public static bool operator !=(StatusCode a, StatusCode b) => a.Code != b.Code;

        public override bool Equals(object obj) => obj is StatusCode other && other.Code == Code;

        public override int GetHashCode() => (int)Code;

        public override string ToString() => StatusCodes.GetName(Code);
    }

    /// <summary>The outcome of a service: its status code.</summary>
    public class ServiceResult
    {
        public ServiceResult(uint code)
        {
            Code = code;
        }

        public uint Code { get; }

        public override string ToString() => StatusCodes.GetName(Code);
    }

    /// <summary>A service that failed; the message is the code's name unless one is given.</summary>
    public class ServiceResultException : Exception
    {
        public ServiceResultException(uint code, string message = null) : base(message ?? StatusCodes.GetName(code))
        {
            Result = new ServiceResult(code);
        }

        public ServiceResult Result { get; }
    }
}
