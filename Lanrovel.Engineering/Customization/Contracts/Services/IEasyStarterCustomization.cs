namespace Lanrovel.Engineering.Customization.Contracts.Services
{
    /// <summary>The customization of the EASY Starter parts of a product.</summary>
    public interface IEasyStarterCustomization
    {
        ICommunicationCustomization Communication { get; }
    }
}
