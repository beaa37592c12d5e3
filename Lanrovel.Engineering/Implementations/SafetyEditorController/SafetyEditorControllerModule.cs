using Lanrovel.Engineering;

namespace Lanrovel.Implementations.SafetyEditorController
{
    /// <summary>The module of the safety editor's controller; the repository holds no service of it (the safety data are the safety manager's).</summary>
    public class SafetyEditorControllerModule : ModuleWithoutServices
    {
    }
}
