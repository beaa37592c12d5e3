namespace Lanrovel.AddIn.SafetyEditor
{
    /// <summary>The add-in of the safety editor; the repository holds none of its pages.</summary>
    public class SafetyEditorAddIn : AddInWithoutPages
    {
    }
}
