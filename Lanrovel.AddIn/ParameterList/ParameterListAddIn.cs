namespace Lanrovel.AddIn.ParameterList
{
    /// <summary>The add-in of the parameter list; the repository holds none of its pages.</summary>
    public class ParameterListAddIn : AddInWithoutPages
    {
    }
}
