namespace Lanrovel.AddIn.DeviceI750
{
    /// <summary>The add-in of the i750 drives; the repository holds none of its pages.</summary>
    public class DeviceI750AddIn : AddInWithoutPages
    {
    }
}
