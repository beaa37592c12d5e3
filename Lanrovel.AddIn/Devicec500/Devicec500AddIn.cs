namespace Lanrovel.AddIn.Devicec500
{
    /// <summary>The add-in of the c500 controllers; the repository holds none of its pages.</summary>
    public class Devicec500AddIn : AddInWithoutPages
    {
    }
}
