using Lanrovel.Engineering;

namespace Lanrovel.Implementations.SliceIO
{
    /// <summary>The module of the SliceIO views; the repository holds no service of it.</summary>
    public class SliceIOGuiModule : ModuleWithoutServices
    {
    }
}
