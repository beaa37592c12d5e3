namespace Lanrovel.AddIn.EASYStarter.DeviceIPC
{
    /// <summary>The add-in of the IPC controllers in the EASY Starter tools; the repository holds none of its pages.</summary>
    public class DeviceIPCEASYStarterAddIn : AddInWithoutPages
    {
    }
}
