namespace CommissioningSequence
{
    /// <summary>
    /// The kinematics page of the commissioning sequence, where the user gives the load side (its page is not part of
    /// this repository); the sequence keeps its unit.
    /// </summary>
    public static class KinematicStep
    {
        /// <summary>Unit of the load-side distances.</summary>
        public enum Unit
        {
            Millimeter,
            Grad
        }
    }
}
