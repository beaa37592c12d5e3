using System;
using System.Collections.Generic;
using System.IO;
using Lanrovel.Engineering;
using Lanrovel.Engineering.ApplicationData.Contracts.Model;
using Lanrovel.Engineering.ApplicationData.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Implementations.ParameterFileManager;
using Lanrovel.Model.Device;

namespace Lanrovel.Implementations.ApplicationData
{
    /// <summary>
    /// Knows application data files by their extension: .gdc a parameter set, .zip the Lforce project
    /// files of a controller, .lda a device application, .bin a program, .lc9 and .lc7 curve data.
    /// </summary>
    internal sealed class ApplicationDataProvider : IApplicationDataProvider
    {
        private static readonly Dictionary<string, int> Kinds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { ".gdc", ApplicationIndexes.ParameterSet_Param },
            { ".zip", ApplicationIndexes.OS_Firmware },
            { ".lda", ApplicationIndexes.OS_9400PowerFirmware },
            { ".bin", ApplicationIndexes.OS_Firmware_9400 },
            { ".lc9", ApplicationIndexes.OS_LauncherApplication },
            { ".lc7", ApplicationIndexes.OS_Firmware_Curve },
        };

        public IApplicationDataFile DetermineApplicationDataType(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName) || !Kinds.TryGetValue(Path.GetExtension(fileName), out int kind))
            {
                return null;
            }

            var type = new ApplicationDataType(kind, kind);
            fileName = Path.GetFullPath(fileName);
            switch (kind)
            {
                case ApplicationIndexes.ParameterSet_Param:
                    // The set of an i500 (a file made for an IOFW5... type) is an i500's parameter file, whose
                    // Index the Application Loader takes as OS_9400PowerFirmware: it hands an i500 the values of
                    // no other parameter file.
                    ParameterFile content = ParameterFile.Read(new FileInfo(fileName));
                    bool i500 = content?.EncodedType?.StartsWith("IOFW5", StringComparison.OrdinalIgnoreCase) == true;
                    return content == null ? null : new GdcFile(fileName, i500 ? new ApplicationDataType(ApplicationIndexes.OS_9400PowerFirmware, kind) : type, content);
                case ApplicationIndexes.OS_Firmware:
                case ApplicationIndexes.OS_9400PowerFirmware:
                    return ApplicationArchive.Open(fileName, type);
                case ApplicationIndexes.OS_Firmware_9400:
                    return new BinFile(fileName, type);
                default:
                    return new ApplicationDataFile(fileName, type);
            }
        }

        public IDataContentDescription GetDataContentDescription(IDevice device)
        {
            return new DataContentDescription(SystemManager.GetService<IDescriptionManager>().GetDescription(device)?.Identity.EncodedType);
        }

        private sealed class DataContentDescription : IDataContentDescription
        {
            public DataContentDescription(string encodedType)
            {
                this.EncodedType = encodedType;
            }

            public string EncodedType { get; }
        }
    }
}
