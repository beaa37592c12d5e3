/*
 * A password entry with a toggle that swaps the PasswordBox for a TextBox showing the same text
 * while the toggle is checked. The PasswordBox is the only store of the value: edits made in
 * either box are funnelled through OnPasswordChanged into it, and Password reads and writes it
 * directly. PasswordChanged is raised from that single path, so callers see one notification per
 * change whichever box was edited.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Lanrovel.Common.Controls.Password
{
    /// <summary>A password box with an eye button that shows the password as plain text while it is pressed down.</summary>
    public class PasswordEyeControl : UserControl
    {
        private readonly PasswordBox hidden = new PasswordBox();
        private readonly TextBox shown = new TextBox { Visibility = Visibility.Collapsed };

        public PasswordEyeControl()
        {
            // Checked and Unchecked both go through Show, so each toggle refreshes the plain copy
            // before it becomes visible.
            var eye = new ToggleButton { Content = "\U0001F441", Width = 24 };
            eye.Checked += (sender, e) => this.Show(true);
            eye.Unchecked += (sender, e) => this.Show(false);
            // Both boxes report into OnPasswordChanged with their own text, which decides whether
            // to copy the text or raise the event.
            this.hidden.PasswordChanged += (sender, e) => this.OnPasswordChanged(this.hidden.Password);
            this.shown.TextChanged += (sender, e) => this.OnPasswordChanged(this.shown.Text);
            var content = new DockPanel();
            DockPanel.SetDock(eye, Dock.Right);
            content.Children.Add(eye);
            content.Children.Add(this.hidden);
            content.Children.Add(this.shown);
            this.Content = content;
        }

        public event EventHandler PasswordChanged;

        public string Password
        {
            get
            {
                return this.hidden.Password;
            }

            set
            {
                this.hidden.Password = value;
            }
        }

        private void Show(bool plain)
        {
            // The plain box is refilled from the password box on every toggle, because typing in
            // the password box does not update it.
            this.shown.Text = this.hidden.Password;
            this.shown.Visibility = plain ? Visibility.Visible : Visibility.Collapsed;
            this.hidden.Visibility = plain ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnPasswordChanged(string password)
        {
            // Text typed in the plain box differs from the stored password, so it is copied in and
            // the method returns. The copy makes the PasswordBox raise PasswordChanged, which
            // calls back here with equal values and raises the event once.
            if (this.hidden.Password != password)
            {
                this.hidden.Password = password;
                return;
            }

            this.PasswordChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
