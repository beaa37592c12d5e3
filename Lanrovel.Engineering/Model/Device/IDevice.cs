using Lanrovel.Model.ProjectManager;

namespace Lanrovel.Model.Device
{
    /// <summary>
    /// A device of the engineering project, online (with a connection) or offline; its type,
    /// parameters and modules come from its device description.
    /// </summary>
    public interface IDevice : IConnectableElement, IProjectElement
    {
    }
}
