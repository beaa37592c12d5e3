namespace Lanrovel.AddIn.SliceIO.ModuleView
{
    /// <summary>The add-in of the SliceIO module view; the repository holds none of its pages.</summary>
    public class SliceIOModuleViewAddIn : AddInWithoutPages
    {
    }
}
