/*
 * An immutable message record: each constructor fills id, quality, text and class id, and the last
 * two also fill Data. The quality enum is stored as its int value.
 */
using System;

namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>A message of a firmware download, stamped with the time it was made.</summary>
    public class MessageHandler : IMessageHandler
    {
        public MessageHandler(int messageId, MessageQualityTypes quality, string message, int messageClassId)
        {
            this.MessageId = messageId;
            this.MessageQuality = (int)quality;
            this.Message = message;
            this.MessageClassId = messageClassId;
        }

        public MessageHandler(int messageId, MessageQualityTypes quality, string message, int messageClassId, string data)
            : this(messageId, quality, message, messageClassId)
        {
            // Data stays string.Empty unless a constructor sets it.
            this.Data = data;
        }

        /// <summary>A status message with its data.</summary>
        public MessageHandler(string message, int messageId, string data = "")
            : this(messageId, MessageQualityTypes.StatusMessage, message, 0)
        {
            // The status constructor always uses class id 0; passing null for data stores null,
            // since the default applies only when the argument is left out.
            this.Data = data;
        }

        public string Message { get; }

        public int MessageId { get; }

        public int MessageQuality { get; }

        public string Data { get; } = string.Empty;

        /// <summary>
        /// Taken in local time when the object is built, before any constructor body runs.
        /// </summary>
        public DateTime TimeStamp { get; } = DateTime.Now;

        public int MessageClassId { get; }
    }
}
