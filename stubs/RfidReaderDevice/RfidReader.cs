// Stand-in for the RFID reader device and the tag on it. The reader is present when the
// application setting "RfidReaderTagFile" names a file (a relative path is taken from the current
// directory); a tag lies on it while that file exists. The file holds the tag as text: a line
// "uid=<hex>", an optional line "password=<hex>" (the read password), then one block per line in
// hexadecimal bytes ("01 02 03 04"); "#" starts a comment line.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RfidReaderDevice
{
    public sealed class RfidReader
    {
        public const byte ReadPasswordId = 0x01;

        private string tagFile;
        private Tag tag;
        private bool readAllowed;

        /// <summary>Opens the reader; throws IOException when none is there.</summary>
        public void Open()
        {
            string setting = ConfigurationManager.AppSettings["RfidReaderTagFile"];
            if (string.IsNullOrEmpty(setting))
            {
                throw new IOException("No RFID reader found (setting RfidReaderTagFile is not set).");
            }

            this.tagFile = Path.GetFullPath(setting);
        }

        public void Close()
        {
            this.tagFile = null;
            this.tag = null;
        }

        /// <summary>Looks for a tag in the field; its UID, or null when there is none.</summary>
        public string Inventory()
        {
            if (this.tagFile == null)
            {
                throw new InvalidOperationException("The RFID reader is not open.");
            }

            this.tag = File.Exists(this.tagFile) ? Tag.Load(this.tagFile) : null;
            this.readAllowed = this.tag?.Password == null;
            return this.tag?.Uid;
        }

        /// <summary>Presents a password to the tag; the read password allows reading its blocks.</summary>
        public TagStatus SetPassword(byte passwordId, uint password)
        {
            if (this.tag == null)
            {
                return TagStatus.NoTag;
            }

            if (passwordId == ReadPasswordId && this.tag.Password != null)
            {
                if (this.tag.Password != password)
                {
                    return TagStatus.WrongPassword;
                }

                this.readAllowed = true;
            }

            return TagStatus.Ok;
        }

        /// <summary>Reads count blocks from firstBlock on, all of them or none.</summary>
        public TagStatus ReadBlocks(int firstBlock, int count, out byte[] data)
        {
            data = null;
            if (this.tag == null)
            {
                return TagStatus.NoTag;
            }

            if (!this.readAllowed)
            {
                return TagStatus.ReadProtected;
            }

            if (firstBlock < 0 || count < 1 || firstBlock + count > this.tag.Blocks.Count)
            {
                return TagStatus.BlockNotAvailable;
            }

            data = this.tag.Blocks.Skip(firstBlock).Take(count).SelectMany(block => block).ToArray();
            return TagStatus.Ok;
        }

        private sealed class Tag
        {
            public string Uid { get; private set; }

            public uint? Password { get; private set; }

            public List<byte[]> Blocks { get; } = new List<byte[]>();

            public static Tag Load(string file)
            {
                var tag = new Tag();
                foreach (string line in File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
                {
                    if (line.StartsWith("uid=", StringComparison.OrdinalIgnoreCase))
                    {
                        tag.Uid = line.Substring(4).Trim();
                    }
                    else if (line.StartsWith("password=", StringComparison.OrdinalIgnoreCase))
                    {
                        tag.Password = uint.Parse(line.Substring(9).Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        tag.Blocks.Add(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(b => byte.Parse(b, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray());
                    }
                }

                return tag;
            }
        }
    }
}
