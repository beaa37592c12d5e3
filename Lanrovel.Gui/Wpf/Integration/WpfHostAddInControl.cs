using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Lanrovel.Engineering.AddInManagement.Contracts.Model;

namespace Lanrovel.Wpf.Integration
{
    /// <summary>An add-in page made of a WPF element, hosted in a Windows Forms control.</summary>
    public class WpfHostAddInControl : IAddInControl
    {
        public WpfHostAddInControl(IAddInControlDescription addInControlDescription, UIElement element)
        {
            this.AddInControlDescription = addInControlDescription;
            this.AddInControl = new ElementHost { Dock = DockStyle.Fill, Child = element };
        }

        public Control AddInControl { get; }

        public IAddInControlDescription AddInControlDescription { get; }

        public void OnShowAddInControl()
        {
        }

        public void OnHideAddInControl()
        {
        }
    }
}
