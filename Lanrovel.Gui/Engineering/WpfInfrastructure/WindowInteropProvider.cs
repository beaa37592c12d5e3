using System.Windows;
using System.Windows.Interop;

namespace Lanrovel.Engineering.WpfInfrastructure
{
    /// <summary>Makes a WinForms form the owner of a WPF window, so the window stays in front of it.</summary>
    public static class WindowInteropProvider
    {
        public static void SetOwner(Window window, System.Windows.Forms.Form owner)
        {
            if (owner != null)
            {
                new WindowInteropHelper(window).Owner = owner.Handle;
            }
        }

        /// <summary>Makes the tool's main form, the first form it opened, the owner of the WPF window.</summary>
        public static void SetOwnerFromMainForm(Window window)
        {
            SetOwner(window, System.Windows.Forms.Application.OpenForms.Count > 0 ? System.Windows.Forms.Application.OpenForms[0] : null);
        }
    }
}
