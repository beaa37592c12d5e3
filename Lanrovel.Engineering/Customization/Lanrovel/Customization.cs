using Lanrovel.Engineering.Customization.Contracts.Services;

namespace Lanrovel.Engineering.Customization.Lanrovel
{
    /// <summary>
    /// The company's own customization of a product: its folders are named after the company and
    /// the product.
    /// </summary>
    public class Customization : ICustomization
    {
        public Customization(string productName)
        {
            this.ProductName = productName;
            this.CustomizedFolder = new CustomizedFolder(productName);
        }

        public string ProductName { get; }

        public ICustomizedFolder CustomizedFolder { get; }

        public IEasyStarterCustomization EasyStarter { get; } = new CommunicationCustomization();
    }
}
