using Lanrovel.Engineering;

namespace Lanrovel.Implementations.TCI
{
    /// <summary>The module of the TCI; the repository holds no service of it.</summary>
    public class TCIModule : ModuleWithoutServices
    {
    }
}
