using Lanrovel.Engineering;

namespace Lanrovel.Implementations.ErrorTextsExportManager
{
    /// <summary>The module of the error text export; the repository holds no service of it.</summary>
    public class ErrorTextExportModule : ModuleWithoutServices
    {
    }
}
