namespace Lanrovel.Engineering.Parameter.Contracts.Model
{
    /// <summary>What the device description says may be done with a parameter.</summary>
    public sealed class ParameterAttributes
    {
        private readonly bool writeAccess;
        private readonly bool downloadable;
        private readonly bool setting;

        public ParameterAttributes(bool writeAccess, bool downloadable, bool setting)
        {
            this.writeAccess = writeAccess;
            this.downloadable = downloadable;
            this.setting = setting;
        }

        /// <summary>Whether the parameter may be written.</summary>
        public bool HasWriteAccess()
        {
            return this.writeAccess;
        }

        /// <summary>Whether the parameter belongs to the data a parameter set download writes.</summary>
        public bool IsDownloadable()
        {
            return this.downloadable;
        }

        /// <summary>Whether the parameter is a setting (as against a display or command value).</summary>
        public bool IsSetting()
        {
            return this.setting;
        }
    }
}
