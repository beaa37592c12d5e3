using System;

namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>A message of a firmware download: its text, number, quality and time.</summary>
    public interface IMessageHandler
    {
        string Message { get; }

        int MessageId { get; }

        /// <summary>One of <see cref="MessageQualityTypes"/>, as a number.</summary>
        int MessageQuality { get; }

        string Data { get; }

        DateTime TimeStamp { get; }

        int MessageClassId { get; }
    }
}
