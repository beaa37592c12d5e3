namespace Lanrovel.AddIn.DeviceSafetyController
{
    /// <summary>The add-in of the safety controllers; the repository holds none of its pages.</summary>
    public class SafetyControllerAddIn : AddInWithoutPages
    {
    }
}
