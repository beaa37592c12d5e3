using Lanrovel.Engineering;

namespace Lanrovel.Implementations.ErrorTexts
{
    /// <summary>The module of the error texts; the repository holds no service of it (a device's errors stand in its description).</summary>
    public class ErrorTextsModule : ModuleWithoutServices
    {
    }
}
