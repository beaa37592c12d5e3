/*
 * Lets a control report the current reset option selection and raise an event when that selection
 * changes.
 */
using System;
using Lanrovel.Engineering.FactorySettings.Contracts.FunctionExtensions;

namespace Lanrovel.Engineering.Device8400.Strategies.FunctionStrategies.FactorySettings
{
    interface IResetOptionsControl8400
    {
        ResetOptionSelection8400 GetResetOptionSelection();
        event EventHandler<ResetOptionsEventArgs> ResetOptionChanged;
    }
}
