/*
 * Runs WinForms code for tests on a dedicated STA thread and helps drive it. Run hosts a test
 * body, Show puts a control on screen, Find and ValueOf read controls, and ConfirmWhenShown
 * answers a modal dialog. These helpers act on the thread that calls them. ConfirmWhenShown's
 * timer only ticks while that thread pumps messages, as it does during a modal ShowDialog.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Security.Tests
{
    /// <summary>Runs windows on a thread of their own (under Xvfb) and finds their controls by name.</summary>
    internal static class Ui
    {
        public static void Run(Action body)
        {
            // An exception thrown by the body is caught on the window thread and rethrown after
            // Join, wrapped. The test then fails on its own thread, with the original exception as
            // the inner one.
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    body();
                }
                catch (Exception e)
                {
                    failure = e;
                }
            });
            // WinForms controls and dialogs need a single-threaded apartment, and the state must
            // be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null)
            {
                throw new Exception("on the window thread", failure);
            }
        }

        public static Form Show(Control control)
        {
            // A Form is shown as it is; any other control is placed in a new form whose client
            // area matches the control's size.
            var form = control as Form ?? new Form { ClientSize = control.Size, Controls = { control } };
            form.Show();
            // DoEvents processes pending messages, so the form is laid out and painted before the
            // caller inspects it.
            Application.DoEvents();
            return form;
        }

        public static T Find<T>(Control parent, string name)
            where T : Control
        {
            // Searches all descendants; Single throws when no control, or more than one, has the
            // name.
            return (T)parent.Controls.Find(name, true).Single();
        }

        /// <summary>Presses OK of the dialog of the type as soon as it is shown modally.</summary>
        public static void ConfirmWhenShown<TForm>()
            where TForm : Form
        {
            // A WinForms timer ticks on the thread that pumps its messages, so this check runs
            // inside the dialog's modal loop every 100 ms.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                TForm dialog = Application.OpenForms.OfType<TForm>().FirstOrDefault(form => form.Visible);
                if (dialog != null)
                {
                    // The timer stops before the click, so only the first visible dialog of the
                    // type is confirmed. The cast throws if the dialog's AcceptButton is not a
                    // Button.
                    timer.Stop();
                    ((Button)dialog.AcceptButton).PerformClick();
                }
            };
            timer.Start();
        }

        /// <summary>The text a parameter control shows.</summary>
        public static string ValueOf(Control parameterControl)
        {
            // A parameter control may hold both a text box and a combo box. Exactly one of them
            // must be visible, or Single throws.
            return parameterControl.Controls.Cast<Control>().Where(shown => shown is TextBox || shown is ComboBox).Single(shown => shown.Visible).Text;
        }
    }
}
