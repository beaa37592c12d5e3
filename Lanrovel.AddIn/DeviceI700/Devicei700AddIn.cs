namespace Lanrovel.AddIn.DeviceI700
{
    /// <summary>The add-in of the i700 drives; the repository holds none of its pages.</summary>
    public class Devicei700AddIn : AddInWithoutPages
    {
    }
}
