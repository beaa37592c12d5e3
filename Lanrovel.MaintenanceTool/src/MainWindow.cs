using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using Keys = System.Windows.Forms.Keys;

namespace Lanrovel.MaintenanceTool
{
    /// <summary>
    /// The main window: the toolbar above the work area. The toolbar's buttons run the view
    /// model's commands, and a key pressed in the window runs the command of its shortcut. The work
    /// area holds the device list and the monitor view (the pages of the selected device, each an
    /// add-in's Windows Forms control), shown as the view model's DeviceListIsVisible and
    /// MonitorViewIsVisible say; the device list takes the project's devices anew whenever WPF asks
    /// the commands again whether they can run.
    /// </summary>
    public class MainWindow : Window
    {
        private readonly MainToolbarViewModel viewModel = new MainToolbarViewModel { DeviceListIsVisible = true };
        private readonly WorkAreaViewModel workAreaViewModel = new WorkAreaViewModel();
        private readonly EventHandler refresh;

        public MainWindow()
        {
            this.Title = "Maintenance Tool";
            var toolbar = new MainToolbar { DataContext = this.viewModel };
            var workArea = new DockPanel();
            DockPanel.SetDock(toolbar, Dock.Top);
            workArea.Children.Add(toolbar);

            var deviceList = new ListBox();
            deviceList.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(WorkAreaViewModel.Devices)) { Source = this.workAreaViewModel });
            deviceList.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(WorkAreaViewModel.SelectedDevice)) { Source = this.workAreaViewModel, Mode = BindingMode.TwoWay });
            this.ShowAs(deviceList, nameof(MainToolbarViewModel.DeviceListIsVisible));

            var pages = new ListBox();
            pages.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(WorkAreaViewModel.Pages)) { Source = this.workAreaViewModel });
            pages.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(WorkAreaViewModel.SelectedPage)) { Source = this.workAreaViewModel, Mode = BindingMode.TwoWay });
            var page = new WindowsFormsHost();
            this.workAreaViewModel.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(WorkAreaViewModel.PageControl))
                {
                    page.Child = this.workAreaViewModel.PageControl?.AddInControl;
                }
            };
            var monitorView = new DockPanel();
            DockPanel.SetDock(pages, Dock.Left);
            monitorView.Children.Add(pages);
            monitorView.Children.Add(page);
            this.ShowAs(monitorView, nameof(MainToolbarViewModel.MonitorViewIsVisible));

            var views = new Grid();
            views.Children.Add(deviceList);
            views.Children.Add(monitorView);
            workArea.Children.Add(views);
            this.Content = workArea;
            this.PreviewKeyDown += (sender, e) => e.Handled = this.viewModel.HandleShortcut(ToKeys(e));

            // The command manager holds its handlers weakly: the window keeps this one.
            this.refresh = (sender, e) => this.workAreaViewModel.Refresh();
            CommandManager.RequerySuggested += this.refresh;
        }

        /// <summary>The view is visible while the view model's property is true.</summary>
        private void ShowAs(UIElement view, string visibleProperty)
        {
            BindingOperations.SetBinding(view, VisibilityProperty, new Binding(visibleProperty) { Source = this.viewModel, Converter = new BooleanToVisibilityConverter() });
        }

        /// <summary>The key with the modifiers held, as Windows Forms names them.</summary>
        private static Keys ToKeys(KeyEventArgs e)
        {
            var keys = (Keys)KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
            keys |= Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? Keys.Control : Keys.None;
            keys |= Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? Keys.Shift : Keys.None;
            return keys | (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) ? Keys.Alt : Keys.None);
        }
    }
}
