using Lanrovel.Engineering;

namespace Lanrovel.Implementations.Action
{
    /// <summary>The module of the actions (the tool's menu and toolbar functions); the repository holds no service of it.</summary>
    public class ActionModule : ModuleWithoutServices
    {
    }
}
