namespace Lanrovel.Engineering.AddInManagement.Contracts.Model
{
    /// <summary>Describes one page of an add-in; made by the add-in manager.</summary>
    public interface IAddInControlDescription
    {
        IAddIn AddIn { get; }
    }
}
