namespace Lanrovel.Engineering.ManualDeviceControl.Main.Implementations.Engine
{
    /// <summary>The module of the manual device control; the repository holds no service of it.</summary>
    public class ManualControlModule : ModuleWithoutServices
    {
    }
}
