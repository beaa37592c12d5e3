namespace Lanrovel.AddIn.I700ControllerSettings
{
    /// <summary>The add-in of the i700 controller settings; the repository holds none of its pages.</summary>
    public class ControllerSettingsAddIn : AddInWithoutPages
    {
    }
}
