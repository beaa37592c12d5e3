namespace Lanrovel.Engineering.IoLink.Contracts.Model.ResultsAndErrors
{
    /// <summary>The outcome of writing a block of values to an IO-Link device.</summary>
    public class WriteBlockResult
    {
        public WriteBlockResult(CondensedResultValues condensedResult)
        {
            this.CondensedResult = condensedResult;
        }

        public enum CondensedResultValues
        {
            Success,
            Failed,
        }

        public CondensedResultValues CondensedResult { get; }
    }
}
