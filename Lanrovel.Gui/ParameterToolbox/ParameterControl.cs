using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Lanrovel.Engineering.Parameter.Contracts.Model;

namespace Lanrovel.Gui.ParameterToolbox
{
    /// <summary>
    /// Shows a parameter of the device its monitor watches: its name and its value, the value
    /// read only in a box, or in a drop-down list of the allowed values where the layout asks for it.
    /// </summary>
    public class ParameterControl : UserControl
    {
        private static readonly Regex IdPattern = new Regex(@"^(?:I(?<index>[0-9A-Fa-f]+):|C(?<code>\d+)/?)(?<sub>\d*)$");
        private readonly Label name = new Label { Dock = DockStyle.Left, Width = 180, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        private readonly TextBox value = new TextBox { Dock = DockStyle.Fill, ReadOnly = true };
        private readonly ComboBox allowedValues = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false, Visible = false };
        private ParameterMonitorComponent parameterMonitor;

        public ParameterControl()
        {
            this.Controls.Add(this.value);
            this.Controls.Add(this.allowedValues);
            this.Controls.Add(this.name);
            this.Height = 22;
        }

        /// <summary>The flags of <see cref="ParameterToolbox.LanrovelLayout"/>.</summary>
        public int LanrovelLayout { get; set; }

        /// <summary>The parameter as it is written, e.g. "I5905:10" or "C00002/19".</summary>
        public string ParameterId { get; set; }

        /// <summary>The monitor that reads the parameter while it runs.</summary>
        public ParameterMonitorComponent ParameterMonitor
        {
            get
            {
                return this.parameterMonitor;
            }

            set
            {
                this.parameterMonitor?.Controls.Remove(this);
                this.parameterMonitor = value;
                this.parameterMonitor?.Controls.Add(this);
            }
        }

        internal ParameterId Id
        {
            get
            {
                Match match = IdPattern.Match(this.ParameterId ?? string.Empty);
                int sub = match.Groups["sub"].Length == 0 ? 0 : int.Parse(match.Groups["sub"].Value, CultureInfo.InvariantCulture);
                return !match.Success ? null
                    : match.Groups["index"].Success ? new IndexId(int.Parse(match.Groups["index"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture), sub)
                    : (ParameterId)new CodeId(int.Parse(match.Groups["code"].Value, CultureInfo.InvariantCulture), sub);
            }
        }

        /// <summary>Shows the parameter and the value read; no value where the read failed.</summary>
        internal void ShowValue(IParameter parameter, IParameterResult result)
        {
            this.name.Text = parameter?.FullName ?? this.ParameterId;
            string text = result == null || result.HasError ? string.Empty : result.ParameterValue.ValueText;
            var dropDown = (this.LanrovelLayout & (int)ParameterToolbox.LanrovelLayout.DropDown) != 0 && parameter?.Option is IAllowedValueList;
            this.allowedValues.Visible = dropDown;
            this.value.Visible = !dropDown;
            this.value.Text = text;
            if (dropDown)
            {
                this.allowedValues.Items.Clear();
                this.allowedValues.Items.AddRange(((IAllowedValueList)parameter.Option).AllowedValues.Select(allowed => (object)allowed.Value).ToArray());
                this.allowedValues.SelectedItem = text;
            }
        }
    }
}
