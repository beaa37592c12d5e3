namespace Lanrovel.Model.ProjectManager
{
    /// <summary>An element of the engineering project (a device, a folder).</summary>
    public interface IProjectElement
    {
    }
}
