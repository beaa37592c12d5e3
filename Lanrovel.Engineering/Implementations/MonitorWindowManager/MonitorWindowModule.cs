using Lanrovel.Engineering;

namespace Lanrovel.Implementations.MonitorWindowManager
{
    /// <summary>The module of the monitor window; the repository holds no service of it.</summary>
    public class MonitorWindowModule : ModuleWithoutServices
    {
    }
}
