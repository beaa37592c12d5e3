/*
 * WPF view for the Extras tab that starts and stops its connection selection view model as the
 * control enters and leaves the visual tree.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lanrovel.AddIn.EASYStarter.DeviceI500.Extras
{
    public partial class ExtrasI500Control : UserControl
    {
        public ExtrasI500Control()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The DataContext must be an ExtrasI500ViewModel here; any other value makes this cast
        /// throw.
        /// </summary>
        private void FrameworkElement_OnLoaded(object sender, RoutedEventArgs e)
        {
            ((ExtrasI500ViewModel)this.DataContext).SelectConnectionViewModel.Load();
        }

        private void FrameworkElement_OnUnloaded(object sender, RoutedEventArgs e)
        {
            ((ExtrasI500ViewModel)this.DataContext).SelectConnectionViewModel.Unload();
        }
    }
}
