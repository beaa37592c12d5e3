namespace Soltano.Logger.Contracts
{
    /// <summary>
    /// Short tags of log lines: the function domain a line belongs to (F.Service, given as the
    /// line's function name or value) and the categories LD and MI.
    /// </summary>
    public static class F
    {
        public const string Service = nameof(Service);
        /// <summary> the service's cyclic calls </summary>
        public const string ServiceZyc = nameof(ServiceZyc);
        /// <summary> debug lines </summary>
        public const LogCat LD = LogCat.Debug;
        /// <summary> monitoring internals </summary>
        public const LogCat MI = LogCat.Monitoring;
    }
}
