using Lanrovel.Engineering;

namespace Lanrovel.Implementations.ParameterMenu
{
    /// <summary>The module of the parameter menu; the repository holds no service of it.</summary>
    public class ParameterMenuModule : ModuleWithoutServices
    {
    }
}
