namespace Lanrovel.Engineering.WpfInfrastructure
{
    /// <summary>The views of the main window that can be shown or hidden.</summary>
    public interface IMainWindowView
    {
        bool DeviceListIsVisible { get; set; }

        bool MonitorViewIsVisible { get; set; }
    }
}
