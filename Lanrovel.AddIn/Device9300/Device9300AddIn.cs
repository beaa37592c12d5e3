namespace Lanrovel.AddIn.Device9300
{
    /// <summary>The add-in of the 9300 drives; the repository holds none of its pages.</summary>
    public class Device9300AddIn : AddInWithoutPages
    {
    }
}
