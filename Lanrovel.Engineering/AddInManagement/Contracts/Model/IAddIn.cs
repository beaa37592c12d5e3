namespace Lanrovel.Engineering.AddInManagement.Contracts.Model
{
    /// <summary>An add-in: pages (add-in controls) that the tool shows for a context such as a device.</summary>
    public interface IAddIn
    {
        void StartUpAddIn();

        void ShutDownAddIn();

        /// <summary>The pages offered for the context; null when the context is not supported.</summary>
        ReadOnlyCollection<IAddInControlDescription> GetControlDescriptions(object context);

        void ReleaseAddInControl(IAddInControl addInControl);

        IAddInControl GetControl(IAddInControlDescription controlDescription, object context);
    }
}
