using Lanrovel.Engineering.AddInManagement.Contracts.Model;

namespace Lanrovel.Engineering.AddInManagement.Contracts.Services
{
    public interface IAddInManager
    {
        /// <summary>Registers and starts the add-in.</summary>
        IAddInManager RegisterAddIn(IAddIn addIn);

        IAddInControlDescription CreateAddInControlDescription(IAddIn addIn, string id, string text, int order, object image);
    }
}
