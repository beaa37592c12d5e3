/*
 * Builds one horizontal row: a fixed label, then a text block bound to
 * SelectConnectionViewModel.CommunicationPath. The binding has no source of its own, so the text
 * follows whatever data context the control inherits.
 */
using System.Windows.Controls;
using System.Windows.Data;

namespace Lanrovel.Common.Controls
{
    /// <summary>Shows the communication path of the page's device (its data context's SelectConnectionViewModel).</summary>
    public class CommunicationPathControl : UserControl
    {
        public CommunicationPathControl()
        {
            var path = new TextBlock();
            // The path has no explicit source, so it resolves against the inherited DataContext
            // and shows nothing while that context lacks the property.
            path.SetBinding(TextBlock.TextProperty, new Binding("SelectConnectionViewModel.CommunicationPath"));
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new Label { Content = "Communication path:" });
            content.Children.Add(path);
            this.Content = content;
        }
    }
}
