using Lanrovel.Engineering;

namespace Lanrovel.Implementations.Motor
{
    /// <summary>The module of the motor data; the repository holds no service of it.</summary>
    public class MotorModule : ModuleWithoutServices
    {
    }
}
