using Lanrovel.Engineering;

namespace Lanrovel.Implementations.HelpManager.ParameterHints
{
    /// <summary>The module of the help's parameter hints; the repository holds no service of it.</summary>
    public class HelpManagerParameterHintsModule : ModuleWithoutServices
    {
    }
}
