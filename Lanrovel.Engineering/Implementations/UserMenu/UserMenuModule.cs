using Lanrovel.Engineering;

namespace Lanrovel.Implementations.UserMenu
{
    /// <summary>The module of the user menu; the repository holds no service of it.</summary>
    public class UserMenuModule : ModuleWithoutServices
    {
    }
}
