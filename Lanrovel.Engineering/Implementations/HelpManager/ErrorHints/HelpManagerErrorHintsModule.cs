using Lanrovel.Engineering;

namespace Lanrovel.Implementations.HelpManager.ErrorHints
{
    /// <summary>The module of the help's error hints; the repository holds no service of it.</summary>
    public class HelpManagerErrorHintsModule : ModuleWithoutServices
    {
    }
}
