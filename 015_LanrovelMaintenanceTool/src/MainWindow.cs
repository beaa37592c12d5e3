using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Keys = System.Windows.Forms.Keys;

namespace Lanrovel.MaintenanceTool
{
    /// <summary>
    /// The main window: the toolbar above the work area. The toolbar's buttons run the view
    /// model's commands, and a key pressed in the window runs the command of its shortcut.
    /// </summary>
    public class MainWindow : Window
    {
        private readonly MainToolbarViewModel viewModel = new MainToolbarViewModel();

        public MainWindow()
        {
            this.Title = "Maintenance Tool";
            var toolbar = new MainToolbar { DataContext = this.viewModel };
            toolbar.ResetFaultButton.Command = this.viewModel.ResetErrorCommand;
            toolbar.InspectionButton.Command = this.viewModel.InspectionCommand;
            var workArea = new DockPanel();
            DockPanel.SetDock(toolbar, Dock.Top);
            workArea.Children.Add(toolbar);
            this.Content = workArea;
            this.PreviewKeyDown += (sender, e) => e.Handled = this.viewModel.HandleShortcut(ToKeys(e));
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
