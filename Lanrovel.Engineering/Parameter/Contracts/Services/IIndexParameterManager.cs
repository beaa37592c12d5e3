/*
 * Extends IParameterManager with a lookup of a device's parameter by index and subindex, returning
 * a plain IParameter.
 */
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Parameter.Contracts.Services
{
    /// <summary>The parameter manager, reached by index.</summary>
    public interface IIndexParameterManager : IParameterManager
    {
        IParameter GetIndexParameter(IDevice device, int index, int subIndex);
    }
}
