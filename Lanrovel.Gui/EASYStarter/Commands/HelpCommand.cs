namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>Would open the help: the repository holds no help.</summary>
    public class HelpCommand : UnavailableCommand
    {
    }
}
