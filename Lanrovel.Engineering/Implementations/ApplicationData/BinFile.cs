using System.IO;
using Lanrovel.Engineering.ApplicationData.Contracts.Model;

namespace Lanrovel.Implementations.ApplicationData
{
    /// <summary>A program file.</summary>
    internal sealed class BinFile : ApplicationDataFile, IApplicationDataFileBin
    {
        public BinFile(string fileName, ApplicationDataType dataType)
            : base(fileName, dataType)
        {
        }

        /// <summary>Writes the program followed by the data file's content (the extended program) to the target file.</summary>
        public void AddApplicationDataToBin(string dataFile, string targetFile)
        {
            using (Stream target = File.Create(targetFile))
            {
                foreach (string part in new[] { this.FullFileName, dataFile })
                {
                    using (Stream source = File.OpenRead(part))
                    {
                        source.CopyTo(target);
                    }
                }
            }
        }
    }
}
