using Lanrovel.Engineering;

namespace Lanrovel.Implementations.DeviceApplicationBuilder
{
    /// <summary>The module of the device application builder; nothing in the repository asks for a service of it.</summary>
    public class DeviceApplicationBuilderModule : ModuleWithoutServices
    {
    }
}
