namespace Lanrovel.Engineering.Certificates.Gui.ViewModels
{
    /// <summary>What the user chose for a certificate.</summary>
    public enum TrustSelection
    {
        DoNotTrust,
        TrustOnce,
        TrustPermanently,
    }
}
