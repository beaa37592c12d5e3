using System.IO;
using Lanrovel.Engineering.ParameterFileManager.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.ParameterFileManager.Contracts.Services
{
    /// <summary>Reads parameter files and checks their values against devices.</summary>
    public interface IParameterFileManager
    {
        /// <summary>The file's content; null where it cannot be read.</summary>
        IParameterFileInfo ReadParameterFile(FileInfo file);

        /// <summary>
        /// The file's values as the device's parameters take them; values equal to the Lanrovel
        /// default (the description's default) are left out where withoutDefaultValues is set.
        /// </summary>
        IParameterFileDataSet EvaluateParameterFile(IParameterFileInfo parameterFileInfo, IDevice device, bool withoutDefaultValues);
    }
}
