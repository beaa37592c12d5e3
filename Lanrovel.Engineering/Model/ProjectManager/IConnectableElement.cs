namespace Lanrovel.Model.ProjectManager
{
    /// <summary>A project element that the connection manager can give a connection to a device.</summary>
    public interface IConnectableElement
    {
    }
}
