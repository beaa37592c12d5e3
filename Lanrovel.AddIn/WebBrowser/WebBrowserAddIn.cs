namespace Lanrovel.AddIn.WebBrowser
{
    /// <summary>The add-in of the web browser; the repository holds none of its pages.</summary>
    public class WebBrowserAddIn : AddInWithoutPages
    {
    }
}
