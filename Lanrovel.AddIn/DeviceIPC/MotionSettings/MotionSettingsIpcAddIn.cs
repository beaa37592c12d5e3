namespace Lanrovel.AddIn.DeviceIPC.MotionSettings
{
    /// <summary>The add-in of the IPC controllers' motion settings; the repository holds none of its pages.</summary>
    public class MotionSettingsIpcAddIn : AddInWithoutPages
    {
    }
}
