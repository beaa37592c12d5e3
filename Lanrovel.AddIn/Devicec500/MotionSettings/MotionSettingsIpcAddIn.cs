namespace Lanrovel.AddIn.Devicec500.MotionSettings
{
    /// <summary>The add-in of the c500 controllers' motion settings; the repository holds none of its pages.</summary>
    public class MotionSettingsIpcAddIn : AddInWithoutPages
    {
    }
}
