using Lanrovel.Engineering;

namespace Lanrovel.Implementations.HelpManager.Utilities
{
    /// <summary>The module of the help's utilities; the repository holds no service of it.</summary>
    public class HelpManagerUtilitiesModule : ModuleWithoutServices
    {
    }
}
