using Lanrovel.Engineering;

namespace Lanrovel.Implementations.Encoder
{
    /// <summary>The module of the encoder descriptions; the repository holds no service of it.</summary>
    public class EncoderModule : ModuleWithoutServices
    {
    }
}
