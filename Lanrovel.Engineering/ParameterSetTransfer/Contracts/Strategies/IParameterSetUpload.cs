using System.Collections.Generic;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.SystemFacade;

namespace Lanrovel.Engineering.ParameterSetTransfer.Contracts.Strategies
{
    /// <summary>Reads the parameter set of the device the strategy was handed out for.</summary>
    public interface IParameterSetUpload
    {
        bool HasParameterSetUpload { get; }

        /// <summary>The values read; each parameter that could not be read is told to the notification.</summary>
        List<IParameterValue> UploadParameterSet(IParameterSetTransferNotification notification);

        /// <summary>Ends a running upload; may be called from another thread.</summary>
        void Abort();
    }
}
