namespace Lanrovel.Engineering.PackageManagement.Contracts.Model
{
    /// <summary>The application (or the device itself) that edits a device's data.</summary>
    public enum HostApplication
    {
        XDrive,
        Workbench,
        Device,
    }
}
