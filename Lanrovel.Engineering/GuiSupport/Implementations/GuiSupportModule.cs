namespace Lanrovel.Engineering.GuiSupport.Implementations
{
    /// <summary>
    /// The module of the GUI support. The GUI's invoker is registered by SystemManager.Initialize;
    /// the module itself adds no service.
    /// </summary>
    public class GuiSupportModule : ModuleWithoutServices
    {
    }
}
