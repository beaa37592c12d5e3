using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Lanrovel.Gui.Wizard
{
    /// <summary>
    /// The wizard as a control: the navigation list at the left, the page in the middle and the
    /// buttons below, which call the controller.
    /// </summary>
    public class WizardControl : UserControl, IWizard
    {
        private readonly ListBox navigation = new ListBox { Dock = DockStyle.Left, Width = 180, DrawMode = DrawMode.OwnerDrawFixed, SelectionMode = SelectionMode.None };
        private readonly Panel page = new Panel { Dock = DockStyle.Fill };
        private readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
        private readonly Button cancelButton = new Button { Text = "Cancel" };
        private readonly Button finishButton = new Button { Text = "Finish" };
        private readonly Button nextButton = new Button { Text = "Next >" };
        private readonly Button backButton = new Button { Text = "< Back" };
        private readonly Button startButton = new Button { Text = "Start" };
        private readonly List<bool> activeStates = new List<bool>();
        private int navigationIndex;

        public WizardControl()
        {
            this.buttons.Controls.AddRange(new Control[] { this.cancelButton, this.finishButton, this.nextButton, this.backButton, this.startButton });
            this.Controls.Add(this.page);
            this.Controls.Add(this.navigation);
            this.Controls.Add(this.buttons);
            this.navigation.DrawItem += this.DrawNavigationItem;
        }

        public IWizardController Controller { get; private set; }

        public int NavigationIndex
        {
            get => this.navigationIndex;
            set
            {
                this.navigationIndex = value;
                this.navigation.Invalidate();
            }
        }

        public bool BackEnabled { get => this.backButton.Enabled; set => this.backButton.Enabled = value; }

        public bool NextEnabled { get => this.nextButton.Enabled; set => this.nextButton.Enabled = value; }

        public bool CancelEnabled { get => this.cancelButton.Enabled; set => this.cancelButton.Enabled = value; }

        public bool FinishEnabled { get => this.finishButton.Enabled; set => this.finishButton.Enabled = value; }

        public bool FinishVisible { get => this.finishButton.Visible; set => this.finishButton.Visible = value; }

        public bool StartVisible { get => this.startButton.Visible; set => this.startButton.Visible = value; }

        public bool StartEnabled { get => this.startButton.Enabled; set => this.startButton.Enabled = value; }

        /// <summary>The control of the page shown now.</summary>
        public Control PageControl => this.page.Controls.Cast<Control>().FirstOrDefault();

        public void Initialize(IWizardController controller)
        {
            this.Controller = controller;
            this.backButton.Click += (sender, e) => controller.Back();
            this.nextButton.Click += (sender, e) => controller.Next();
            this.cancelButton.Click += (sender, e) => controller.Cancel();
            this.finishButton.Click += (sender, e) => controller.Finish();
            this.startButton.Click += (sender, e) => controller.GotoStart();
        }

        public void SetNavigation(IList<string> navigationTexts, int navigationIndex)
        {
            this.navigation.Items.Clear();
            this.navigation.Items.AddRange(navigationTexts.Cast<object>().ToArray());
            this.activeStates.Clear();
            this.activeStates.AddRange(navigationTexts.Select(text => true));
            this.NavigationIndex = navigationIndex;
        }

        public void SetControl(Control control)
        {
            this.page.Controls.Clear();
            if (control != null)
            {
                control.Dock = DockStyle.Fill;
                this.page.Controls.Add(control);
            }
        }

        public void SwitchActiveState(bool enabled, int index)
        {
            this.activeStates[index] = enabled;
            this.navigation.Invalidate();
        }

        /// <summary>The current page is bold, disabled pages are grey.</summary>
        private void DrawNavigationItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0)
            {
                return;
            }

            e.DrawBackground();
            using (Font font = new Font(e.Font, e.Index == this.navigationIndex ? FontStyle.Bold : FontStyle.Regular))
            {
                TextRenderer.DrawText(e.Graphics, this.navigation.Items[e.Index].ToString(), font, e.Bounds, this.activeStates[e.Index] ? e.ForeColor : SystemColors.GrayText, TextFormatFlags.Left);
            }
        }
    }
}
