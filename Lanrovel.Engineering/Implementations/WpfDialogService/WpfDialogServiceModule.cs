using Lanrovel.Engineering;

namespace Lanrovel.Implementations.WpfDialogService
{
    /// <summary>The module of the WPF dialog service; the repository holds no service of it.</summary>
    public class WpfDialogServiceModule : ModuleWithoutServices
    {
    }
}
