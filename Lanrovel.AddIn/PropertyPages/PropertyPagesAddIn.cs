namespace Lanrovel.AddIn.PropertyPages
{
    /// <summary>The add-in of the property pages; the repository holds none of its pages.</summary>
    public class PropertyPagesAddIn : AddInWithoutPages
    {
    }
}
