namespace Lanrovel.Engineering.Infrastructure.ProgressNotification
{
    /// <summary>Progress of an operation, in percent.</summary>
    public class Percentage
    {
        public Percentage(int value)
        {
            this.Value = value;
        }

        public int Value { get; }
    }
}
