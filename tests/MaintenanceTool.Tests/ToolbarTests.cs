/*
 * Runs the toolbar's keyboard shortcuts and the view switch on the shared project. The file
 * dialogs are answered from the fixture's queue of file names, so each name has to be enqueued
 * before the shortcut that asks for it. HandleShortcut returns whether a key was handled; it
 * returns false for unknown keys and for commands that cannot run. The tests open, save, save a
 * copy, delete and reopen a project, and check that non-project files are reported as errors while
 * the current project stays.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Navigator.Contracts.Services;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Engineering.ProjectManager.Contracts.Services;
using Lanrovel.MaintenanceTool;
using Lanrovel.Model.Device;
using Xunit;

namespace MaintenanceTool.Tests
{
    [Collection(nameof(MaintenanceSystem))]
    public class ToolbarTests
    {
        /// <summary>
        /// Code 11 is written before the save and read back after the reopen to prove the value
        /// went through the file.
        /// </summary>
        private static readonly CodeId ReferenceSpeed = new CodeId(11);

        private static IDeviceManager Devices => SystemManager.GetService<IDeviceManager>();

        private static IProjectManager Project => SystemManager.GetService<IProjectManager>();

        private static IParameterManager Parameters => SystemManager.GetService<IParameterManager>();

        [Fact]
        public void EachShortcutRunsItsCommandOnTheSelection()
        {
            var toolbar = new MainToolbarViewModel();
            string file = Path.Combine(MaintenanceSystem.Folder, "project.xml");
            string copy = Path.Combine(MaintenanceSystem.Folder, "copy.xml");
            // An empty project file gives the test a known starting point: after Ctrl+O the
            // project has no devices.
            File.WriteAllText(file, "<Project />");
            MaintenanceSystem.Dialogs.FileNames.Enqueue(file);
            Assert.True(toolbar.HandleShortcut(Keys.Control | Keys.O));
            Assert.Empty(Devices.Devices);

            IDevice device = Devices.CreateDevice("E84AFGHC4001");
            Project.Insert(Project.CurrentProject, device);
            Parameters.Write(Parameters.CreateParameterValue(Parameters.GetParameter(device, ReferenceSpeed), 3000));
            SystemManager.GetService<INavigator>().SelectElement(device);
            Assert.True(toolbar.HandleShortcut(Keys.Control | Keys.S));
            // Ctrl+S writes to the current file with no dialog, and the device's type code must
            // then appear in it.
            Assert.Contains("E84AFGHC4001", File.ReadAllText(file));
            MaintenanceSystem.Dialogs.FileNames.Enqueue(copy);
            // F12 saves under the queued name, yet the project keeps its file name.
            Assert.True(toolbar.HandleShortcut(Keys.F12));
            Assert.True(File.Exists(copy));
            Assert.Equal(file, Project.FileName);

            Assert.True(toolbar.HandleShortcut(Keys.Delete));
            Assert.DoesNotContain(device, Devices.Devices);
            // With the device gone, Delete is not handled.
            Assert.False(toolbar.HandleShortcut(Keys.Delete));

            MaintenanceSystem.Dialogs.FileNames.Enqueue(copy);
            // Reopening the copy yields its single device with code 11 at 3000, and the project's
            // file name becomes the copy.
            Assert.True(toolbar.HandleShortcut(Keys.Control | Keys.O));
            IDevice opened = Devices.Devices.Single();
            Assert.Equal((ushort)3000, Parameters.Read(Parameters.GetParameter(opened, ReferenceSpeed)).ParameterValue.Value);
            Assert.Equal(copy, Project.FileName);

            // F1 has no command, so it is not handled.
            Assert.False(toolbar.HandleShortcut(Keys.F1));
        }

        [Fact]
        public void OpeningAFileThatIsNoProjectFileIsReportedAndTheProjectStays()
        {
            var toolbar = new MainToolbarViewModel();
            IDevice device = Devices.CreateDevice("E84AFGHC4001");
            string text = Path.Combine(MaintenanceSystem.Folder, "notes.txt");
            string description = Path.Combine(MaintenanceSystem.Folder, "E84AFGHC.xml");
            File.WriteAllText(text, "no project");
            // This is XML for a device, not a project, so it must be refused like the plain text
            // file.
            File.WriteAllText(description, "<Device EncodedType=\"E84AFGHC\" />");
            // Errors are counted from here because earlier tests may already have added errors to
            // the shared dialogs.
            int errors = MaintenanceSystem.Dialogs.Errors.Count;

            MaintenanceSystem.Dialogs.FileNames.Enqueue(text);
            Assert.True(toolbar.HandleShortcut(Keys.Control | Keys.O));
            MaintenanceSystem.Dialogs.FileNames.Enqueue(description);
            Assert.True(toolbar.HandleShortcut(Keys.Control | Keys.O));
            Assert.Equal(errors + 2, MaintenanceSystem.Dialogs.Errors.Count);
            // The failed opens left the project as it was; the device is then removed so it does
            // not stay for other tests.
            Assert.Contains(device, Devices.Devices);
            Devices.DeleteDevice(device);
        }

        [Fact]
        public void ChangeViewsSwitchesBetweenTheDeviceListAndTheMonitorView()
        {
            var toolbar = new MainToolbarViewModel();
            var changed = new System.Collections.Generic.List<string>();
            ((INotifyPropertyChanged)toolbar).PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            // Each run flips both views and raises MonitorViewIsVisible before
            // DeviceListIsVisible, which gives the expected four notifications for two runs.
            toolbar.ChangeViewsCommand.Execute(null);
            Assert.True(toolbar.MonitorViewIsVisible);
            Assert.False(toolbar.DeviceListIsVisible);
            toolbar.ChangeViewsCommand.Execute(null);
            Assert.True(toolbar.DeviceListIsVisible);
            Assert.Equal(new[] { "MonitorViewIsVisible", "DeviceListIsVisible", "MonitorViewIsVisible", "DeviceListIsVisible" }, changed);
        }
    }
}
