namespace Lanrovel.AddIn.DeviceECS
{
    /// <summary>The add-in of the ECS drives; the repository holds none of its pages.</summary>
    public class DeviceECSAddIn : AddInWithoutPages
    {
    }
}
