namespace Lanrovel.AddIn.SliceIO.DeviceView
{
    /// <summary>The add-in of the SliceIO device view; the repository holds none of its pages.</summary>
    public class SliceIODeviceViewAddIn : AddInWithoutPages
    {
    }
}
