namespace Lanrovel.AddIn.SliceIO
{
    /// <summary>The add-in of the SliceIO diagnostics; the repository holds none of its pages.</summary>
    public class SliceIODiagnosticsAddIn : AddInWithoutPages
    {
    }
}
