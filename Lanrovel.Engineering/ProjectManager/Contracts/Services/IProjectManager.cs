using Lanrovel.Model.ProjectManager;

namespace Lanrovel.Engineering.ProjectManager.Contracts.Services
{
    /// <summary>The elements of the current project, each below its parent.</summary>
    public interface IProjectManager
    {
        IProject CurrentProject { get; }

        /// <summary>The file the project was opened from or saved to last; null for a new project.</summary>
        string FileName { get; }

        /// <summary>Puts the devices of the project file, offline with their kept values, in place of the project's devices.</summary>
        void Open(string fileName);

        /// <summary>Writes the project's devices and their kept values to the file, which becomes the project's file unless it is a copy.</summary>
        void Save(string fileName, bool asCopy);

        /// <summary>Puts the element below the parent, taking it from where it was.</summary>
        void Insert(IProjectElement parent, IProjectElement element);

        /// <summary>Takes the element and the elements below it from the project.</summary>
        void Remove(IProjectElement element);

        /// <summary>The elements of the type below the parent: its children only, or all below it when recursive.</summary>
        ReadOnlyCollection<T> GetElementsByType<T>(IProjectElement parent, bool recursive)
            where T : IProjectElement;
    }
}
