namespace CommissioningSequence
{
    /// <summary>Model of the mechanics that the analysis of mechanics found.</summary>
    public enum MechanicalSystem
    {
        None,
        UnknownMechanics,
        OneMassSystem,
        TwoMassSystem,
        ThreeMassSystem
    }
}
