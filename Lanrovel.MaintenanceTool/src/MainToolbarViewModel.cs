/*
 * View model for the main toolbar. It creates one instance of each toolbar command and exposes it
 * as a property for binding. It keeps those commands, plus two device commands, in a list that
 * HandleShortcut searches to map a key combination to a command. It also holds two visibility
 * flags that raise change notification. Whether the file group is shown is derived from the
 * visibility of four file commands.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

using Lanrovel.Engineering.WpfInfrastructure;
using Lanrovel.EASYStarter.Commands;

namespace Lanrovel.MaintenanceTool
{
    public class MainToolbarViewModel : BindableObject, IMainWindowView
    {
        /// <summary>
        /// This list sets the search order for HandleShortcut. It includes the add-device and
        /// remove-project-elements commands, which have no property. ResetErrorCommand is not in
        /// it, so no key press handled here runs that command.
        /// </summary>
        private readonly List<CommandBase> commands;
        private bool deviceListIsVisible;
        private bool monitorViewIsVisible;

        public MainToolbarViewModel()
        {
            OpenCommand = new OpenCommand();
            SaveCommand = new SaveCommand();
            SaveCopyAsCommand = new SaveCopyAsCommand();          
            ImportCommand = new ImportCommand();
            ExportCommand = new ExportCommand();
            DownloadCommand = new DownloadCommand();
            UploadCommand = new UploadCommand();
            CompareCommand = new CompareCommand();
            SaveParameterSetCommand = new SaveParametersetCommand();
            ResetDeviceCommand = new ResetDeviceCommand();
            OpticalTrackingCommand = new OpticalTrackingCommand();
            LoginCommand = new LoginCommand();
            ResetErrorCommand = new ResetErrorCommand();
            EnableInverterCommand = new EnableInverterCommand();
            InhibitInverterCommand = new InhibitInverterCommand();
            RunPlcCommand = new RunPlcCommand();
            StopPlcCommand = new StopPlcCommand();
            ManualControlCommand = new ManualControlCommand();
            SettingsCommand = new SettingsCommand();
            // Only ChangeViewsCommand is given a constructor argument: this instance, as its
            // IMainWindowView. The other commands are built without arguments.
            ChangeViewsCommand = new ChangeViewsCommand(this);
            HelpCommand = new HelpCommand();
            InspectionCommand = new InspectionCommand();

            var addDevice = new AddDeviceCommand();
            var removeDevice = new RemoveProjectElementsCommand();

            this.commands = new List<CommandBase>
            {
                OpenCommand, SaveCommand, SaveCopyAsCommand, ImportCommand, ExportCommand, DownloadCommand, 
                UploadCommand, 
                CompareCommand, SaveParameterSetCommand, ResetDeviceCommand, OpticalTrackingCommand,
                LoginCommand, EnableInverterCommand, InhibitInverterCommand, RunPlcCommand, StopPlcCommand, ManualControlCommand, SettingsCommand,
                ChangeViewsCommand, HelpCommand, InspectionCommand, addDevice, removeDevice
            };
        }

        public OpenCommand OpenCommand { get; }
        public SaveCommand SaveCommand { get; }
        public SaveCopyAsCommand SaveCopyAsCommand { get; }
        public CommandBase ImportCommand { get; }
        public CommandBase ExportCommand { get; }
        public CommandBase DownloadCommand { get; }
        public CommandBase UploadCommand { get; }
        public CommandBase CompareCommand { get; }
        public CommandBase SaveParameterSetCommand { get; }
        public CommandBase ResetDeviceCommand { get; }
        public OpticalTrackingCommand OpticalTrackingCommand { get; }
        public LoginCommand LoginCommand { get; }
        public ResetErrorCommand ResetErrorCommand { get; }
        public CommandBase EnableInverterCommand { get; }
        public CommandBase InhibitInverterCommand { get; }
        public CommandBase RunPlcCommand { get; }
        public CommandBase StopPlcCommand { get; }
        public CommandBase ManualControlCommand { get; }
        public CommandBase SettingsCommand { get; }
        public CommandBase ChangeViewsCommand { get; }
        public CommandBase HelpCommand { get; }
        public CommandBase InspectionCommand { get; }

        public bool DeviceListIsVisible
        {
            get => deviceListIsVisible;
            set
            {
                // The value is stored and notification is raised even when it equals the current
                // one.
                deviceListIsVisible = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// This is recomputed on every read and is true when any of the Open, Save, Import or
        /// Export commands is visible. This class raises no change notification for it.
        /// </summary>
        public bool FileGroupIsVisible => OpenCommand.IsVisible || SaveCommand.IsVisible || ImportCommand.IsVisible || ExportCommand.IsVisible;

        public bool MonitorViewIsVisible
        {
            get => monitorViewIsVisible;
            set
            {
                // As with DeviceListIsVisible, notification fires on every set, even when the
                // value is unchanged.
                monitorViewIsVisible = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Walks the list in order and executes the first command that matches and whose
        /// CanExecute(null) returns true, then returns true. A command matches when its Shortcut or
        /// AlternateShortcut, compared as a long, equals keys. Keys values carry modifier flags in
        /// the same number as the key code, so a match requires the full combination, modifiers
        /// included. Because the non-short-circuit &amp; is used, CanExecute runs for every command
        /// visited, twice per command, even when neither key matches.
        /// </summary>
        public bool HandleShortcut(System.Windows.Forms.Keys keys)
        {
            foreach (CommandBase command in this.commands)
            {
                if ((((long)command.Shortcut == (long)keys) & command.CanExecute(null)) ||
                    (((long)command.AlternateShortcut == (long)keys) & command.CanExecute(null)))
                {
                    command.Execute(null);
                    return true;
                }
            }
            // Reached when no listed command both matches and can execute; nothing has been run.
            return false;
        }
    }
}
