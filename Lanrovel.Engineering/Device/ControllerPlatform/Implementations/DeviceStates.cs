/*
 * Reads and sets two on/off device states through the parameters linked to a function of the
 * device description. Writes go through FunctionParameters, and reads go through the parameter
 * manager. Each successful read or write stores the value per device, and a read that allows
 * cached data returns that stored value without asking the device. StateResult turns the stored
 * integer into either state enum, and null into an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Implementations.Device;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Device.ControllerPlatform.Implementations
{
    /// <summary>
    /// The controller state (the code of the description's group "ControllerInhibit": 1 inhibited, 0
    /// enabled) and the application state (group "ApplicationState": 1 running, 0 stopped) of devices.
    /// </summary>
    internal sealed class DeviceStates : IControllerState, IApplicationState
    {
        private const string ControllerInhibit = "ControllerInhibit";
        private const string ApplicationStateFunction = "ApplicationState";

        /// <summary>
        /// The weak table drops a device's stored values once the device itself is no longer
        /// referenced, so the cache never keeps devices alive.
        /// </summary>
        private readonly ConditionalWeakTable<IDevice, Dictionary<string, int>> lastValues = new ConditionalWeakTable<IDevice, Dictionary<string, int>>();

        public bool HasControllerState(IDevice device)
        {
            // The device has this state only when its description links a parameter to the
            // ControllerInhibit function.
            return FunctionParameters.Get(device, ControllerInhibit) != null;
        }

        public IControllerStateResult SetControllerState(IDevice device, ControllerState state)
        {
            // Only Inhibited writes 1; every other state writes 0.
            return new StateResult(this.Write(device, ControllerInhibit, state == ControllerState.Inhibited ? 1 : 0));
        }

        public IControllerStateResult GetControllerState(IDevice device, bool cached)
        {
            return new StateResult(this.Read(device, ControllerInhibit, cached));
        }

        public ApplicationStateAccess HasApplicationState(IDevice device)
        {
            IParameter parameter = FunctionParameters.Get(device, ApplicationStateFunction);
            // Readable only, or readable and writable, depending on the parameter's write access.
            return parameter == null ? ApplicationStateAccess.None : parameter.Attributes.HasWriteAccess() ? ApplicationStateAccess.ReadWrite : ApplicationStateAccess.Read;
        }

        public IApplicationStateResult SetApplicationState(IDevice device, ApplicationState state)
        {
            return new StateResult(this.Write(device, ApplicationStateFunction, state == ApplicationState.Running ? 1 : 0));
        }

        public IApplicationStateResult GetApplicationState(IDevice device, bool cached)
        {
            return new StateResult(this.Read(device, ApplicationStateFunction, cached));
        }

        private int? Write(IDevice device, string function, int value)
        {
            // A non-null result from FunctionParameters.Write is taken as a failure. The value is
            // then not stored and the result is an error.
            if (FunctionParameters.Write(device, function, value) != null)
            {
                return null;
            }

            // The cache is updated only after a successful write, so a cached read returns the
            // last value actually written.
            this.lastValues.GetOrCreateValue(device)[function] = value;
            return value;
        }

        /// <summary>The value of the function's parameter; null where it cannot be read.</summary>
        private int? Read(IDevice device, string function, bool cached)
        {
            Dictionary<string, int> values = this.lastValues.GetOrCreateValue(device);
            // With cached set but nothing stored yet for this function, the device is read as if
            // cached were false.
            if (cached && values.TryGetValue(function, out int kept))
            {
                return kept;
            }

            IParameter parameter = FunctionParameters.Get(device, function);
            IParameterResult read = parameter == null ? null : SystemManager.GetService<IParameterManager>().Read(parameter);
            if (read == null || read.HasError)
            {
                // A missing parameter or a failed read is an error, and any value stored earlier
                // is kept unchanged.
                return null;
            }

            // A numeric device value such as 1.0 is stored as 1. A value that cannot be converted
            // throws to the caller.
            values[function] = Convert.ToInt32(read.ParameterValue.Value, CultureInfo.InvariantCulture);
            return values[function];
        }

        /// <summary>A state read or set: 1 inhibited or running, 0 enabled or stopped; no value is an error.</summary>
        private sealed class StateResult : IControllerStateResult, IApplicationStateResult
        {
            private readonly int? value;

            public StateResult(int? value)
            {
                this.value = value;
            }

            /// <summary>
            /// Only a missing value counts as an error.
            /// </summary>
            public bool HasError => this.value == null;

            /// <summary>
            /// Any value other than 1 maps to Enabled, including the null of an error. For example,
            /// a stored 2 is reported as Enabled.
            /// </summary>
            ControllerState IControllerStateResult.Result => this.value == 1 ? ControllerState.Inhibited : ControllerState.Enabled;

            /// <summary>
            /// In the same way, any value other than 1 maps to Stopped.
            /// </summary>
            ApplicationState IApplicationStateResult.Result => this.value == 1 ? ApplicationState.Running : ApplicationState.Stopped;
        }
    }
}
