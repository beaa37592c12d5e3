using Lanrovel.AddIn;

namespace Lanrovel.LoadIdentificationAddIn.AddIn
{
    /// <summary>The add-in of the load identification; the repository holds none of its pages.</summary>
    public class LoadIdentificationAddIn : AddInWithoutPages
    {
    }
}
