using Lanrovel.Engineering;

namespace Lanrovel.Implementations.SliceIO
{
    /// <summary>The module of the SliceIO modules; the repository holds no service of it.</summary>
    public class SliceIOModule : ModuleWithoutServices
    {
    }
}
