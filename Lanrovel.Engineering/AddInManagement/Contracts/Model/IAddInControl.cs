using System.Windows.Forms;

namespace Lanrovel.Engineering.AddInManagement.Contracts.Model
{
    /// <summary>A page of an add-in as the tool shows it.</summary>
    public interface IAddInControl
    {
        Control AddInControl { get; }

        IAddInControlDescription AddInControlDescription { get; }

        void OnShowAddInControl();

        void OnHideAddInControl();
    }
}
