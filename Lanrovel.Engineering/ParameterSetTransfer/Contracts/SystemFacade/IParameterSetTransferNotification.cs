using Lanrovel.Engineering.Parameter.Contracts.Model;

namespace Lanrovel.Engineering.ParameterSetTransfer.Contracts.SystemFacade
{
    /// <summary>Takes the progress and errors of a parameter set upload or download.</summary>
    public interface IParameterSetTransferNotification
    {
        void NotifyProgress(int current, int max, string message);

        void NotifyError(object transferError);

        void NotifyError(IParameterResult parameterResult);
    }
}
