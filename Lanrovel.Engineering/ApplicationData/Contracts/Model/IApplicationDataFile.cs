using System.Collections.Generic;
using Xceed.FileSystem;

namespace Lanrovel.Engineering.ApplicationData.Contracts.Model
{
    /// <summary>An application data file and the files it holds.</summary>
    public interface IApplicationDataFile
    {
        ApplicationDataType DataType { get; }

        string FullFileName { get; }

        /// <summary>The files of the application data (those in the archive, or the file itself).</summary>
        IReadOnlyCollection<AbstractFile> ApplicationDataAbstractFiles { get; }

        /// <summary>The full names of <see cref="ApplicationDataAbstractFiles"/>.</summary>
        IReadOnlyCollection<string> ApplicationDataFiles { get; }

        /// <summary>The safety files, each with the name it takes on the device.</summary>
        IDictionary<AbstractFile, string> SafetyDataAbstractFiles { get; }

        /// <summary>The values the file states about itself.</summary>
        IDictionary<ApplicationDataIndex, string> IndexValues { get; }

        /// <summary>The encoded type of the device a device application (LDA) was made for.</summary>
        string LdaEncodedType { get; }
    }
}
