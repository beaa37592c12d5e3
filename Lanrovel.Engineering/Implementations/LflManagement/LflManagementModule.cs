using Lanrovel.Engineering;

namespace Lanrovel.Implementations.LflManagement
{
    /// <summary>The module of the LFL management; the repository holds no service of it.</summary>
    public class LflManagementModule : ModuleWithoutServices
    {
    }
}
