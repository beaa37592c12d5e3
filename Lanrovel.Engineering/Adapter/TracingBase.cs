namespace Lanrovel.Engineering.Adapter
{
    /// <summary>
    /// A trace adapter with its levels; warnings, errors and fatal errors are on until configured.
    /// </summary>
    public abstract class TracingBase
    {
        public bool IsDebugEnabled { get; set; }

        public bool IsWarnEnabled { get; set; } = true;

        public bool IsInfoEnabled { get; set; }

        public bool IsErrorEnabled { get; set; } = true;

        public bool IsFatalEnabled { get; set; } = true;

        public bool IsMethodTraceEnabled { get; set; }

        public bool IsServiceTraceEnabled { get; set; }

        /// <summary>The tracing of one object; a type stands for its static members.</summary>
        public abstract SystemManager.ITracing GetTracing(object owner);
    }
}
