using Lanrovel.Logging.Contracts;

namespace CommissioningSequence.Logging
{
    /// <summary>The log of a step: the sequence's log, each entry named after the step unless it is given a name.</summary>
    public class StepLog : ILog
    {
        private readonly ILog log;
        private readonly string stepName;

        public StepLog(ILog log, string stepName)
        {
            this.log = log;
            this.stepName = stepName;
        }

        public ILogExpression Create(string name = null)
        {
            return this.log.Create(name ?? this.stepName);
        }
    }
}
