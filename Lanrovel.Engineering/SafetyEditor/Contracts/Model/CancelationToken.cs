namespace Lanrovel.Engineering.SafetyEditor.Contracts.Model
{
    /// <summary>Lets another thread abort a running safety operation.</summary>
    public class CancelationToken
    {
        private volatile bool isAborted;

        public bool IsAborted => this.isAborted;

        public void Abort()
        {
            this.isAborted = true;
        }
    }
}
