using System.Globalization;

namespace Lanrovel.Engineering.Customization.Contracts.Services
{
    /// <summary>Which kinds of connection (such as "CT_Ethernet") a product offers, and their texts.</summary>
    public interface ICommunicationCustomization
    {
        bool IsConnectionVisible(string connectionType);

        /// <summary>The product's own text for the connection, or null to use the standard one.</summary>
        string GetConnectionText(string connectionType, CultureInfo language);
    }
}
