using Lanrovel.Engineering;

namespace Lanrovel.Implementations.DialogsService
{
    /// <summary>The module of the dialogs service; the repository holds no service of it.</summary>
    public class DialogsServiceModule : ModuleWithoutServices
    {
    }
}
