namespace Lanrovel.AddIn.GlobalMonitorView
{
    /// <summary>The add-in of the global monitor view; the repository holds none of its pages.</summary>
    public class GlobalMonitorViewAddIn : AddInWithoutPages
    {
    }
}
