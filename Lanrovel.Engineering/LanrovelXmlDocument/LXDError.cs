/*
 * Holds an error number and its text; both are set once by the constructor and are read-only
 * afterward.
 */
namespace LanrovelXmlDocument
{
    public class LXDError
    {
        public LXDError(long number, string text)
        {
            this.Number = number;
            this.CDATA = text;
        }

        public long Number { get; }

        /// <summary>The error text.</summary>
        public string CDATA { get; }
    }
}
