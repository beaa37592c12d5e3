namespace Lanrovel.AddIn.Devicei500
{
    /// <summary>The add-in of the i500 drives; the repository holds none of its pages.</summary>
    public class Devicei500AddIn : AddInWithoutPages
    {
    }
}
