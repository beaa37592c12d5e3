/*
 * A menu item whose highlight follows keyboard focus. After the base handling runs, it is
 * highlighted when it gains focus and unhighlighted when it loses focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lanrovel.MaintenanceTool
{
    public class MenuItemEx : MenuItem
    {
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            IsHighlighted = false;
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            IsHighlighted = true;
        }
    }
}
