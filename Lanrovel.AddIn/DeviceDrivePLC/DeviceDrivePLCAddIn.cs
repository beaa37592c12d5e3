namespace Lanrovel.AddIn.DeviceDrivePLC
{
    /// <summary>The add-in of the Drive PLC; the repository holds none of its pages.</summary>
    public class DeviceDrivePLCAddIn : AddInWithoutPages
    {
    }
}
