namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>Would open the manual control of the selected device: the repository holds no manual device control.</summary>
    public class ManualControlCommand : UnavailableCommand
    {
    }
}
