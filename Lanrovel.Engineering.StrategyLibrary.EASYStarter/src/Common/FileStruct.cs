namespace Lanrovel.Engineering.StrategyLibrary.Common
{
    /// <summary>An entry of an FTP folder listing.</summary>
    public class FileStruct
    {
        public string Name { get; set; }

        public bool IsDirectory { get; set; }
    }
}
