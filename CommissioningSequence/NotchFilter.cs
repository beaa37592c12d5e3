namespace CommissioningSequence
{
    /// <summary>How the analysis of mechanics set one of the drive's two notch filters.</summary>
    public enum NotchFilter
    {
        SwitchedOff,
        Adjusted,
        FrequencyTooHigh,
        JerkLimitationPreferred
    }
}
