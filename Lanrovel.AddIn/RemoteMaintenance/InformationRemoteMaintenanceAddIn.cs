namespace Lanrovel.AddIn.RemoteMaintenance
{
    /// <summary>The add-in of the remote maintenance information; the repository holds none of its pages.</summary>
    public class InformationRemoteMaintenanceAddIn : AddInWithoutPages
    {
    }
}
