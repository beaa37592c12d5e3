namespace Lanrovel.Engineering.ApplicationLogic.Contracts.Services
{
    /// <summary>Why a device joins the project unidentified.</summary>
    public enum UnidentificationReason
    {
        None,
    }
}
