namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>Would open the inspection of the selected device: the repository holds no inspection.</summary>
    public class InspectionCommand : UnavailableCommand
    {
    }
}
