using System;

namespace Lanrovel.Engineering.FactorySettings.Contracts.FunctionExtensions
{
    /// <summary>Tells that the reset options were changed; whether any option is picked now.</summary>
    public class ResetOptionsEventArgs : EventArgs
    {
        public ResetOptionsEventArgs(bool hasSelection)
        {
            this.HasSelection = hasSelection;
        }

        public bool HasSelection { get; }
    }
}
