/*
 * Code-behind for the toolbar control. When a ToolBar loads, its template's overflow toggle button
 * and overflow panel both get the system control brush as background, and the panel's margin is
 * set to zero. When a menu item loads, it takes keyboard focus. Template parts that are not found
 * are skipped.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Lanrovel.MaintenanceTool
{
    /// <summary>
    /// Interaktionslogik für MainToolbar.xaml
    /// </summary>
    public partial class MainToolbar : UserControl
    {
        public MainToolbar()
        {
            this.InitializeComponent();
        }

        private void Toolbar_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is ToolBar toolBar))
            {
                return;
            }

            if (toolBar.Template.FindName("OverflowButton", toolBar) is ToggleButton overflowButton)
            {
                overflowButton.Background = SystemColors.ControlBrush;
            }

            var overflowPanel = toolBar.Template.FindName("PART_ToolBarOverflowPanel", toolBar) as ToolBarOverflowPanel;
            if (overflowPanel != null)
            {
                overflowPanel.Background = SystemColors.ControlBrush;
                overflowPanel.Margin = new Thickness(0);
            }
        }

        private void MenuItemEx_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi)
            {
                // The menu item takes keyboard focus as soon as it loads. For a MenuItemEx,
                // gaining focus also sets IsHighlighted.
                mi.Focus();
            }
        }
    }
}
