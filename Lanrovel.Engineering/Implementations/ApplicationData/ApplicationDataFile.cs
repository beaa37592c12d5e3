/*
 * Holds an application data file's name, type and the files it consists of; the public constructor
 * makes that one disk file of the same name, while subclasses pass their own list.
 * ApplicationDataFiles builds the full names from those files anew on each read. Safety files and
 * index values start as empty dictionaries and LdaEncodedType as null, and only subclasses can
 * replace them.
 */
using System.Collections.Generic;
using System.Linq;
using Lanrovel.Engineering.ApplicationData.Contracts.Model;
using Xceed.FileSystem;

namespace Lanrovel.Implementations.ApplicationData
{
    /// <summary>An application data file that is its own only file.</summary>
    internal class ApplicationDataFile : IApplicationDataFile
    {
        public ApplicationDataFile(string fileName, ApplicationDataType dataType)
            : this(fileName, dataType, new AbstractFile[] { new DiskFile(fileName) })
        {
        }

        protected ApplicationDataFile(string fileName, ApplicationDataType dataType, IEnumerable<AbstractFile> files)
        {
            this.FullFileName = fileName;
            this.DataType = dataType;
            this.ApplicationDataAbstractFiles = new Lanrovel.Engineering.ReadOnlyCollection<AbstractFile>(files);
        }

        public ApplicationDataType DataType { get; }

        public string FullFileName { get; }

        public Lanrovel.Engineering.IReadOnlyCollection<AbstractFile> ApplicationDataAbstractFiles { get; }

        public Lanrovel.Engineering.IReadOnlyCollection<string> ApplicationDataFiles => new Lanrovel.Engineering.ReadOnlyCollection<string>(this.ApplicationDataAbstractFiles.Select(file => file.FullName));

        /// <summary>
        /// GdcFile fills this with each safety file mapped to its file name.
        /// </summary>
        public IDictionary<AbstractFile, string> SafetyDataAbstractFiles { get; protected set; } = new Dictionary<AbstractFile, string>();

        public IDictionary<ApplicationDataIndex, string> IndexValues { get; protected set; } = new Dictionary<ApplicationDataIndex, string>();

        public string LdaEncodedType { get; protected set; }
    }
}
