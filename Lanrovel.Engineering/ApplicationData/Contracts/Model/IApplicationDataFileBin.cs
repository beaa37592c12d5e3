namespace Lanrovel.Engineering.ApplicationData.Contracts.Model
{
    /// <summary>A program file (.bin).</summary>
    public interface IApplicationDataFileBin : IApplicationDataFile
    {
        /// <summary>Writes the program with the data file appended to the target file.</summary>
        void AddApplicationDataToBin(string dataFile, string targetFile);
    }
}
