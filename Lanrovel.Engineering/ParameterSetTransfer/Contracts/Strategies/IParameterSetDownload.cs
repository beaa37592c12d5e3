using System.Collections.Generic;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.ParameterSetTransfer.Contracts.SystemFacade;

namespace Lanrovel.Engineering.ParameterSetTransfer.Contracts.Strategies
{
    /// <summary>Writes a parameter set into the device the strategy was handed out for.</summary>
    public interface IParameterSetDownload
    {
        bool HasParameterSetDownload { get; }

        /// <summary>Writes the values given for the axis; true when every value was written.</summary>
        bool DownloadParameterSet(int axis, Dictionary<int, ReadOnlyCollection<IParameterValue>> parameterValues, IParameterSetTransferNotification notification);

        /// <summary>Ends a running download; may be called from another thread.</summary>
        void Abort();
    }
}
