using Lanrovel.Engineering;

namespace Lanrovel.DriveCommissioningData.Implementations
{
    /// <summary>The module of the drive commissioning data; the repository holds no service of it.</summary>
    public class DriveCommissioningModule : ModuleWithoutServices
    {
    }
}
