namespace Lanrovel.Engineering.Customization.Contracts.Services
{
    /// <summary>The product an engineering tool runs as: its name and its folders.</summary>
    public interface ICustomization
    {
        string ProductName { get; }

        ICustomizedFolder CustomizedFolder { get; }

        IEasyStarterCustomization EasyStarter { get; }
    }
}
