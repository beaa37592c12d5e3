using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Lanrovel.Engineering.Gui.Wpf.CustomControls.Themes
{
    /// <summary>
    /// A button with a drop-down: a click runs its command; its context menu, the drop-down, opens
    /// below it instead of at the mouse.
    /// </summary>
    public class SplitButton : Button
    {
        protected override void OnContextMenuOpening(ContextMenuEventArgs e)
        {
            if (this.ContextMenu != null)
            {
                this.ContextMenu.PlacementTarget = this;
                this.ContextMenu.Placement = PlacementMode.Bottom;
            }

            base.OnContextMenuOpening(e);
        }
    }
}
