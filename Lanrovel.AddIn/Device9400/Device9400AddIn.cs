namespace Lanrovel.AddIn.Device9400
{
    /// <summary>The add-in of the 9400 drives; the repository holds none of its pages.</summary>
    public class Device9400AddIn : AddInWithoutPages
    {
    }
}
