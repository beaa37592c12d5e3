namespace Lanrovel.AddIn.EASYStarter.DeviceI900
{
    /// <summary>The add-in of the i900 drives in the EASY Starter tools; the repository holds none of its pages.</summary>
    public class DeviceI900EASYStarterAddIn : AddInWithoutPages
    {
    }
}
