namespace Lanrovel.AddIn.Oscilloscope2
{
    /// <summary>The add-in of the oscilloscope; the repository holds none of its pages.</summary>
    public class OscilloscopeAddIn : AddInWithoutPages
    {
    }
}
