/*
 * Holds the outcome of parsing one batch line: a success flag, a numeric value, and the file, tag,
 * connection and password strings.
 */
namespace Lanrovel.ApplicationLoader
{
    public class BatchLineParserResult
    {
        public bool Result { get; set; }

        public int ResultValue { get; set; }

        public string CmdFile { get; set; }

        public string LogFile { get; set; }

        public string Tag { get; set; }

        public string Connection { get; set; }

        public string DataFile { get; set; }

        public string LoaderPassword { get; set; }
    }
}
