namespace Lanrovel.AddIn.DeviceSMV
{
    /// <summary>The add-in of the SMV drives; the repository holds none of its pages.</summary>
    public class DeviceSMVAddIn : AddInWithoutPages
    {
    }
}
