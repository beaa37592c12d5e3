using Lanrovel.Engineering;

namespace Lanrovel.Implementations.ParameterGuiManager
{
    /// <summary>The module of the parameter views; the repository holds no service of it.</summary>
    public class ParameterGuiManagerModule : ModuleWithoutServices
    {
    }
}
