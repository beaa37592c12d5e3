/*
 * Holds the current project as a tree of elements and reads and writes it from and to a project
 * file. The tree is a map from each parent to its list of children, guarded by a lock on the map,
 * and an element sits in at most one list. Open replaces all devices and the whole tree with those
 * from the file. Save writes the project devices held by the injected device manager.
 */
using System.Collections.Generic;
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.ProjectManager.Contracts.Services;
using Lanrovel.Model.Device;
using Lanrovel.Model.ProjectManager;
using Microsoft.Practices.Unity;

namespace Lanrovel.Implementations.ProjectManager
{
    /// <summary>The tree of the current project's elements and its file, and the factory of its folders.</summary>
    internal sealed class ProjectManager : IProjectManager, IObjectFactory
    {
        /// <summary>
        /// Parents with no children have no entry; CurrentProject is the root.
        /// </summary>
        private readonly Dictionary<IProjectElement, List<IProjectElement>> children = new Dictionary<IProjectElement, List<IProjectElement>>();

        public IProject CurrentProject { get; } = new Project();

        public string FileName { get; private set; }

        [Dependency]
        public IDeviceManager DeviceManager { get; set; }

        [Dependency]
        public IConnectionManager ConnectionManager { get; set; }

        public void Open(string fileName)
        {
            // The file is read first: one that cannot be read leaves the project as it is.
            List<ProjectDevice> opened = ProjectFile.Read(fileName);
            // Every current device is disconnected and deleted before the file's devices are made.
            foreach (IDevice device in this.DeviceManager.Devices)
            {
                this.ConnectionManager.Disconnect(device);
                this.DeviceManager.DeleteDevice(device);
            }

            lock (this.children)
            {
                this.children.Clear();
            }

            foreach (ProjectDevice read in opened)
            {
                // Each device is made new from its encoded type, gets its offline values copied
                // in, and is placed directly under the project root.
                var device = (ProjectDevice)this.DeviceManager.CreateDevice(read.EncodedType);
                foreach (KeyValuePair<Engineering.Parameter.Contracts.Model.ParameterId, object> kept in read.OfflineValues)
                {
                    device.OfflineValues[kept.Key] = kept.Value;
                }

                this.Insert(this.CurrentProject, device);
            }

            this.FileName = fileName;
        }

        public void Save(string fileName, bool asCopy)
        {
            // Only devices of type ProjectDevice are written.
            ProjectFile.Write(fileName, this.DeviceManager.Devices.OfType<ProjectDevice>());
            // With asCopy the file is written, but FileName still names the file opened or saved
            // before.
            if (!asCopy)
            {
                this.FileName = fileName;
            }
        }

        public void Insert(IProjectElement parent, IProjectElement element)
        {
            lock (this.children)
            {
                // Detaching first moves an element that already has a parent, rather than listing
                // it twice.
                this.Detach(element);
                if (!this.children.TryGetValue(parent, out List<IProjectElement> list))
                {
                    this.children[parent] = list = new List<IProjectElement>();
                }

                list.Add(element);
            }
        }

        public void Remove(IProjectElement element)
        {
            lock (this.children)
            {
                this.Detach(element);
                // The descendants' child lists are dropped too; the list is copied first because
                // the map changes inside the loop.
                foreach (IProjectElement below in this.Below(element, true).ToList())
                {
                    this.children.Remove(below);
                }

                this.children.Remove(element);
            }
        }

        public ReadOnlyCollection<T> GetElementsByType<T>(IProjectElement parent, bool recursive)
            where T : IProjectElement
        {
            lock (this.children)
            {
                // The result is copied inside the lock, so later changes to the tree do not show
                // in it.
                return new ReadOnlyCollection<T>(this.Below(parent, recursive).OfType<T>().ToList());
            }
        }

        public IOnlineFolder CreateOnlineFolder(string name)
        {
            return new OnlineFolder(name);
        }

        private void Detach(IProjectElement element)
        {
            foreach (List<IProjectElement> list in this.children.Values)
            {
                list.Remove(element);
            }
        }

        private IEnumerable<IProjectElement> Below(IProjectElement parent, bool recursive)
        {
            if (!this.children.TryGetValue(parent, out List<IProjectElement> list))
            {
                return Enumerable.Empty<IProjectElement>();
            }

            // The recursive order is depth first, with each child before its own children: with
            // the root holding A and B, and A holding C, the result is A, C, B.
            return recursive ? list.SelectMany(child => new[] { child }.Concat(this.Below(child, true))) : list;
        }

        private sealed class Project : IProject
        {
        }

        private sealed class OnlineFolder : IOnlineFolder
        {
            public OnlineFolder(string name)
            {
                this.Name = name;
            }

            public string Name { get; }

            public override string ToString() => this.Name;
        }
    }
}
