using Lanrovel.Engineering.AddInManagement.Contracts.Model;

namespace Lanrovel.Engineering.AddInManagement.Contracts.Services
{
    public interface IAddInManager
    {
        /// <summary>Registers and starts the add-in.</summary>
        IAddInManager RegisterAddIn(IAddIn addIn);

        /// <summary>The pages that the add-ins offer for the context (such as a device), in their order.</summary>
        ReadOnlyCollection<IAddInControlDescription> GetControlDescriptions(object context);

        IAddInControlDescription CreateAddInControlDescription(IAddIn addIn, string id, string text, int order, object image);
    }
}
