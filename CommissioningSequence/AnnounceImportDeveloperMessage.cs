namespace CommissioningSequence
{
    /// <summary>Tells the user of a step why a file could not be imported.</summary>
    public delegate void AnnounceImportDeveloperMessage(string message);
}
