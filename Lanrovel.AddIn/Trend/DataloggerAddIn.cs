namespace Lanrovel.AddIn.Trend
{
    /// <summary>The add-in of the data logger (trend); the repository holds none of its pages.</summary>
    public class DataloggerAddIn : AddInWithoutPages
    {
    }
}
