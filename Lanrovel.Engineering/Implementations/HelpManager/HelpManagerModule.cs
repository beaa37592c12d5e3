using Lanrovel.Engineering;

namespace Lanrovel.Implementations.HelpManager
{
    /// <summary>The module of the online help; nothing in the repository asks for a service of it.</summary>
    public class HelpManagerModule : ModuleWithoutServices
    {
    }
}
