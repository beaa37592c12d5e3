namespace Lanrovel.AddIn.Device8200
{
    /// <summary>The add-in of the 8200 drives; the repository holds none of its pages.</summary>
    public class Device8200AddIn : AddInWithoutPages
    {
    }
}
