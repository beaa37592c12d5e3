namespace Lanrovel.AddIn.Devicei400
{
    /// <summary>The add-in of the i400 drives; the repository holds none of its pages.</summary>
    public class Devicei400AddIn : AddInWithoutPages
    {
    }
}
