using Lanrovel.Engineering;

namespace Lanrovel.Implementations.WriteAccessProtection
{
    /// <summary>The module of the write access protection; the repository holds no service of it.</summary>
    public class WriteAccessProtectionModule : ModuleWithoutServices
    {
    }
}
