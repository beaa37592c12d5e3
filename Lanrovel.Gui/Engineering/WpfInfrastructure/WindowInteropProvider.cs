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
    }
}
