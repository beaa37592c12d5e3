namespace Lanrovel.AddIn.EASYStarter.DeviceI700
{
    /// <summary>The add-in of the i700 drives in the EASY Starter tools; the repository holds none of its pages.</summary>
    public class DeviceI700EASYStarterAddIn : AddInWithoutPages
    {
    }
}
