namespace Lanrovel.OSLoader
{
    /// <summary>The content of a file read from an FTP server, or why it could not be read.</summary>
    internal class FtpResult
    {
        public byte[] DataBuffer { get; set; }

        public bool Success { get; set; }

        public string EthernetExceptionText { get; set; }

        public int ErrorNumber { get; set; }
    }
}
