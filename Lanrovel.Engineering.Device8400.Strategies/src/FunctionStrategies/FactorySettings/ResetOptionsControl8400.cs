/*
 * Shows the device's factory-settings commands as a check list and hands the checked ones to the
 * transfer as a selection. The commands come from the description's FactorySettings group. Each is
 * labelled with its parameter's full name, or with its id where the device has no such parameter.
 * ResetOptionChanged tells listeners whether at least one command is checked, so they can allow
 * the reset only when this holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.FactorySettings.Contracts.FunctionExtensions;
using Lanrovel.Engineering.Lxd.Common;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Model.Device;
using Lanrovel.StrategyLibrary.Device8400;

namespace Lanrovel.Engineering.Device8400.Strategies.FunctionStrategies.FactorySettings
{
    /// <summary>
    /// Offers the device commands that load factory settings, one check box each: the codes of the
    /// parameter group "FactorySettings" of the device's description, named after their parameters.
    /// The first is picked at the start.
    /// </summary>
    internal class ResetOptionsControl8400 : UserControl, IResetOptionsControl8400
    {
        /// <summary>
        /// Protected so that subclasses which override GetCommands can look up the same group.
        /// </summary>
        protected const string FactorySettingsGroup = "FactorySettings";

        /// <summary>
        /// CheckOnClick toggles an item with a single click instead of first selecting it.
        /// </summary>
        private readonly CheckedListBox options = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };

        public ResetOptionsControl8400(object context)
        {
            var device = context as IDevice;
            var parameterManager = SystemManager.GetService<IParameterManager>();
            foreach (CodeId command in this.GetCommands(device))
            {
                // Only the first item added is checked, because Items.Count is zero only for it.
                // This happens before the ItemCheck handler is attached, so no event is raised for
                // it.
                this.options.Items.Add(new Option(command, parameterManager.GetParameter(device, command)?.FullName ?? command.IdString), this.options.Items.Count == 0);
            }

            this.options.ItemCheck += (sender, e) =>
            {
                // ItemCheck fires before CheckedItems changes, so the count is corrected by hand.
                // For example, with two items checked and one being unchecked: 2 + 0 - 1 = 1, so
                // the reset stays allowed.
                int picked = this.options.CheckedItems.Count + (e.NewValue == CheckState.Checked ? 1 : 0) - (e.CurrentValue == CheckState.Checked ? 1 : 0);
                this.ResetOptionChanged?.Invoke(this, new ResetOptionsEventArgs(picked > 0));
            };
            this.Controls.Add(this.options);
            this.Controls.Add(new Label { Text = Strings.ResetOptionsCaption, Dock = DockStyle.Top });
        }

        public event EventHandler<ResetOptionsEventArgs> ResetOptionChanged;

        /// <summary>
        /// CheckedItems lists the checked options in list order, so commands are transferred in the
        /// order the description gives them.
        /// </summary>
        public ResetOptionSelection8400 GetResetOptionSelection()
        {
            return new ResetOptionSelection8400(this.options.CheckedItems.Cast<Option>().Select(option => option.Command));
        }

        /// <summary>The commands the device offers.</summary>
        protected virtual IEnumerable<CodeId> GetCommands(IDevice device)
        {
            // Virtual so that a subclass can supply its commands without a description lookup.
            return Commands(SystemManager.GetService<ILxdDescriptionManager>().GetLxd(device));
        }

        protected static IEnumerable<CodeId> Commands(LXDDeviceModuleBase description)
        {
            // A missing description, parameter group list or FactorySettings group yields no
            // commands instead of throwing.
            return description?.ParameterGroupList?.GetParameterGroup(FactorySettingsGroup)?.Codes.Select(code => new CodeId(code.Number, code.SubCode))
                ?? Enumerable.Empty<CodeId>();
        }

        /// <summary>
        /// Pairs a command with its label. ToString supplies the text the CheckedListBox displays.
        /// </summary>
        private sealed class Option
        {
            public Option(CodeId command, string text)
            {
                this.Command = command;
                this.Text = text;
            }

            public CodeId Command { get; }

            public string Text { get; }

            public override string ToString() => this.Text;
        }
    }
}
