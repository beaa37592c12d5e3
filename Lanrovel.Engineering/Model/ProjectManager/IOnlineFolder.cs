namespace Lanrovel.Model.ProjectManager
{
    /// <summary>A folder of the project holding the devices found online.</summary>
    public interface IOnlineFolder : IProjectElement
    {
        string Name { get; }
    }
}
