/*
 * Extends IParameterManager with a lookup of a device's parameter by code and subcode, returning
 * it as an ICodeParameter.
 */
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Parameter.Contracts.Services
{
    /// <summary>The parameter manager, reached by code.</summary>
    public interface ICodeParameterManager : IParameterManager
    {
        ICodeParameter GetCodeParameter(IDevice device, int code, int subCode);
    }
}
