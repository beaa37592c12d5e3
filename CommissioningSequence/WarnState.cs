namespace CommissioningSequence
{
    /// <summary>Values of a drive's warning state, as <see cref="Step"/> reads it from the statusword.</summary>
    public static class WarnState
    {
        /// <summary>The drive has tripped on a fault.</summary>
        public const int TripActive = 2;
    }
}
