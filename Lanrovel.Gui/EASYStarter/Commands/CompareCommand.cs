namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>Would compare the parameter sets of the selected device: the repository holds no comparison (the compare extension hands out an empty compare list).</summary>
    public class CompareCommand : UnavailableCommand
    {
    }
}
