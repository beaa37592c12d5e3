namespace Lanrovel.Engineering.EasyLicense.Implementations
{
    /// <summary>The module of the licensing; the Firmware Loader uses none of its services.</summary>
    public class EasyLicenseModule : ModuleWithoutServices
    {
    }
}
