namespace Lanrovel.AddIn.EASYStarter.DeviceI750
{
    /// <summary>The add-in of the i750 drives in the EASY Starter tools; the repository holds none of its pages.</summary>
    public class DeviceI750EASYStarterAddIn : AddInWithoutPages
    {
    }
}
