namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>Would open the tool's settings: the repository holds no settings dialog.</summary>
    public class SettingsCommand : UnavailableCommand
    {
    }
}
