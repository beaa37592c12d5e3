using System.Text;

namespace Soltano.Logger
{
    /// <summary> A log text built piece by piece. </summary>
    public class LStr
    {
        private readonly StringBuilder _text;

        public LStr(string text)
        {
            _text = new StringBuilder(text);
        }

        /// <summary> appends prefix and text </summary>
        public LStr aDT(string text, string prefix)
        {
            _text.Append(prefix).Append(text);
            return this;
        }

        public override string ToString() => _text.ToString();
    }
}
