namespace CommissioningSequence
{
    /// <summary>Outcome of a step, held in its <see cref="StepResult"/>.</summary>
    public enum ResultValue
    {
        Undefined,
        NotInitialized,
        Successful,
        Failed,
        Skipped
    }
}
