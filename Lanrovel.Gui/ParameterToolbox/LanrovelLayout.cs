using System;

namespace Lanrovel.Gui.ParameterToolbox
{
    /// <summary>How a <see cref="ParameterControl"/> shows its value; the flags add up in <see cref="ParameterControl.LanrovelLayout"/>.</summary>
    [Flags]
    public enum LanrovelLayout
    {
        /// <summary>The value is chosen from the list of the parameter's allowed values.</summary>
        DropDown = 1,
    }
}
