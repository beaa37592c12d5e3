using Lanrovel.Engineering;

namespace Lanrovel.Implementations.PackageBuilder
{
    /// <summary>The module of the package builder; the repository holds no service of it.</summary>
    public class PackageBuilderModule : ModuleWithoutServices
    {
    }
}
