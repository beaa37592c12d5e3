using System;

namespace Lanrovel.Common.Controls.Password
{
    /// <summary>A password kept as plain text; its owner hears of each change.</summary>
    public class Password
    {
        private readonly Action changed;
        private string text;

        public Password(Action changed)
        {
            this.changed = changed;
        }

        public string Text
        {
            get
            {
                return this.text;
            }

            set
            {
                this.text = value;
                this.changed();
            }
        }
    }
}
