namespace Lanrovel.EASYStarter.Commands
{
    /// <summary>A command whose function the repository does not hold: it is hidden and cannot execute.</summary>
    public abstract class UnavailableCommand : CommandBase
    {
        public override bool IsVisible => false;

        public override bool CanExecute(object parameter)
        {
            return false;
        }

        public override void Execute(object parameter)
        {
        }
    }
}
