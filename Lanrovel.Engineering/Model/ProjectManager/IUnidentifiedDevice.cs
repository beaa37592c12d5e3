namespace Lanrovel.Model.ProjectManager
{
    /// <summary>A device found at a connection that the project cannot hold as a device of its type.</summary>
    public interface IUnidentifiedDevice : IProjectElement
    {
    }
}
