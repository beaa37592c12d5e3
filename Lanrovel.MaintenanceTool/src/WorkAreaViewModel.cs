using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.AddInManagement.Contracts.Model;
using Lanrovel.Engineering.AddInManagement.Contracts.Services;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Navigator.Contracts.Services;
using Lanrovel.Engineering.WpfInfrastructure;
using Lanrovel.Model.Device;

namespace Lanrovel.MaintenanceTool
{
    /// <summary>
    /// View model of the main window's work area: the device list (the project's devices; the device
    /// selected in it is the navigator's selected element, on which the toolbar's commands act) and
    /// the monitor view (the pages that the add-ins offer for that device, one shown at a time).
    /// </summary>
    public class WorkAreaViewModel : BindableObject
    {
        private IDevice selectedDevice;
        private IReadOnlyList<IAddInControlDescription> pages = new IAddInControlDescription[0];
        private IAddInControlDescription selectedPage;
        private IAddInControl pageControl;

        public ObservableCollection<IDevice> Devices { get; } = new ObservableCollection<IDevice>();

        public IDevice SelectedDevice
        {
            get => selectedDevice;
            set
            {
                selectedDevice = value;
                SystemManager.GetService<INavigator>().SelectElement(value);
                OnPropertyChanged();
                SelectedPage = null;
                Pages = SystemManager.GetService<IAddInManager>().GetControlDescriptions(value);
            }
        }

        /// <summary>The pages of the monitor view: those the add-ins offer for the selected device.</summary>
        public IReadOnlyList<IAddInControlDescription> Pages
        {
            get => pages;
            private set
            {
                pages = value;
                OnPropertyChanged();
            }
        }

        /// <summary>The page shown; its add-in gives its control, and takes back the control of the page shown before.</summary>
        public IAddInControlDescription SelectedPage
        {
            get => selectedPage;
            set
            {
                IAddInControl shown = pageControl;
                selectedPage = value;
                PageControl = value?.AddIn.GetControl(value, selectedDevice);
                if (shown != null)
                {
                    shown.OnHideAddInControl();
                    shown.AddInControlDescription.AddIn.ReleaseAddInControl(shown);
                }

                PageControl?.OnShowAddInControl();
                OnPropertyChanged();
            }
        }

        /// <summary>The control of the page shown; null when none is.</summary>
        public IAddInControl PageControl
        {
            get => pageControl;
            private set
            {
                pageControl = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Takes the project's devices anew: the list drops the devices gone and adds the new ones.</summary>
        public void Refresh()
        {
            var devices = SystemManager.GetService<IDeviceManager>().Devices;
            foreach (IDevice gone in Devices.Except(devices).ToList())
            {
                Devices.Remove(gone);
            }

            foreach (IDevice added in devices.Except(Devices).ToList())
            {
                Devices.Add(added);
            }
        }
    }
}
