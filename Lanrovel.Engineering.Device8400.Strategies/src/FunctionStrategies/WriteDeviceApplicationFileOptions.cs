namespace Lanrovel.Engineering.Device8400.Strategies.FunctionStrategies
{
    /// <summary>
    /// The options for writing a device application file.
    /// </summary>
    public class WriteDeviceApplicationFileOptions
    {
        /// <summary>
        /// Gets or sets the parameters to pack into the device application file.
        /// </summary>
        public ParameterSelection UserParameterSelection { get; set; }

        /// <summary>
        /// Gets or sets the password of the device to write into the device application file.
        /// </summary>
        public string DevicePassword { get; set; }

        /// <summary>
        /// Gets or sets the loader password to write into the device application file.
        /// </summary>
        public string LoaderPassword { get; set; }

        /// <summary>
        /// The selection of parameters to pack into the device application file.
        /// </summary>
        public enum ParameterSelection
        {
            /// <summary>
            /// All parameters are selected (default).
            /// </summary>
            AllParameters = default,

            /// <summary>
            /// All safety-related parameters are not selected
            /// </summary>
            NoSafeParameters
        }
    }
}
