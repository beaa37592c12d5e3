namespace Lanrovel.Model.ProjectManager
{
    /// <summary>The engineering project: the root of its elements.</summary>
    public interface IProject : IProjectElement
    {
    }
}
