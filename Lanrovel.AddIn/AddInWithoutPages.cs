using Lanrovel.Engineering;
using Lanrovel.Engineering.AddInManagement.Contracts.Model;

namespace Lanrovel.AddIn
{
    /// <summary>
    /// An add-in whose pages and functions the repository does not hold: starting and shutting it
    /// down do nothing, and it supports no context (no control descriptions, no control).
    /// </summary>
    public abstract class AddInWithoutPages : IAddIn
    {
        public void StartUpAddIn()
        {
        }

        public void ShutDownAddIn()
        {
        }

        public ReadOnlyCollection<IAddInControlDescription> GetControlDescriptions(object context)
        {
            return null;
        }

        public void ReleaseAddInControl(IAddInControl addInControl)
        {
        }

        public IAddInControl GetControl(IAddInControlDescription controlDescription, object context)
        {
            return null;
        }
    }
}
