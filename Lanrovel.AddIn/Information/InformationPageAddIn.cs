namespace Lanrovel.AddIn.Information
{
    /// <summary>The add-in of the information page; the repository holds none of its pages.</summary>
    public class InformationPageAddIn : AddInWithoutPages
    {
    }
}
