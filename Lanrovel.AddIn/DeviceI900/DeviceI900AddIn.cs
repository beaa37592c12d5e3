namespace Lanrovel.AddIn.DeviceI900
{
    /// <summary>The add-in of the i900 drives; the repository holds none of its pages.</summary>
    public class DeviceI900AddIn : AddInWithoutPages
    {
    }
}
