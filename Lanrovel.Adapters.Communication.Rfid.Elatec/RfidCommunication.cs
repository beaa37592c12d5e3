using RfidReaderDevice;

namespace Lanrovel.Adapters.Communication.Rfid.Elatec
{
    /// <summary>
    /// Communication with the tag on the RFID reader: find it, present its password and read its
    /// blocks. A failed command leaves its reason in <see cref="LastError"/>.
    /// </summary>
    public class RfidCommunication
    {
        private RfidReader reader;

        /// <summary>The reason the last command failed, or null.</summary>
        public string LastError { get; private set; }

        /// <summary>Opens the reader; throws when there is none.</summary>
        public void Connect()
        {
            var newReader = new RfidReader();
            newReader.Open();
            this.reader = newReader;
        }

        public void Disconnect()
        {
            this.reader?.Close();
            this.reader = null;
        }

        /// <summary>The UID of the tag on the reader, or null when there is none.</summary>
        public string FindTransponder()
        {
            string uid = this.reader.Inventory();
            this.LastError = uid == null ? TagStatus.NoTag.ToString() : null;
            return uid;
        }

        /// <summary>Presents the password with the given id (1: read) to the tag.</summary>
        public bool SetPassword(int passwordId, int password)
        {
            return this.Succeeded(this.reader.SetPassword((byte)passwordId, (uint)password));
        }

        /// <summary>The bytes of count blocks from startBlock on, or null when the read failed.</summary>
        public byte[] ReadMultipleBlocks(ushort startBlock, int count)
        {
            TagStatus status = this.reader.ReadBlocks(startBlock, count, out byte[] data);
            if (!this.Succeeded(status))
            {
                this.LastError = string.Format("{0} (blocks {1} to {2})", status, startBlock, startBlock + count - 1);
                return null;
            }

            return data;
        }

        private bool Succeeded(TagStatus status)
        {
            this.LastError = status == TagStatus.Ok ? null : status.ToString();
            return status == TagStatus.Ok;
        }
    }
}
