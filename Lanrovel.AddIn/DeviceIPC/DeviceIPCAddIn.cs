namespace Lanrovel.AddIn.DeviceIPC
{
    /// <summary>The add-in of the IPC controllers; the repository holds none of its pages.</summary>
    public class DeviceIPCAddIn : AddInWithoutPages
    {
    }
}
