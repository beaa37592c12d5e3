namespace CommissioningSequence
{
    /// <summary>Result of a step: its value and, for a failure, the error object (mostly a <see cref="PredefinedError"/>).</summary>
    public class StepResult
    {
        public StepResult(ResultValue value, object errorObject = null)
        {
            this.Value = value;
            this.ErrorObject = errorObject;
        }

        public ResultValue Value { get; }

        public object ErrorObject { get; }
    }
}
