using System;

namespace Lanrovel.Common.Controls.Password
{
    /// <summary>A password kept only as its hash value; text entered is hashed at once. Its owner hears of each change.</summary>
    public class HashValuePassword
    {
        private readonly Action changed;
        private readonly Func<string, byte[]> hash;
        private byte[] hashValue;

        public HashValuePassword(Action changed, Func<string, byte[]> hash)
        {
            this.changed = changed;
            this.hash = hash;
        }

        public byte[] HashValue
        {
            get
            {
                return this.hashValue;
            }

            set
            {
                this.hashValue = value;
                this.changed();
            }
        }

        /// <summary>Sets the password from the text entered.</summary>
        public string Text
        {
            set
            {
                this.HashValue = this.hash(value);
            }
        }
    }
}
