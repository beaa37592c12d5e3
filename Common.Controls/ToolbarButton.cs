using System.Windows.Controls;

namespace Lanrovel.Common.Controls
{
    /// <summary>A button of a tool bar: it takes the tool bar's button style wherever it stands.</summary>
    public class ToolbarButton : Button
    {
        public ToolbarButton()
        {
            this.SetResourceReference(StyleProperty, ToolBar.ButtonStyleKey);
        }
    }
}
