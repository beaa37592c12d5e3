using System.Globalization;
using Lanrovel.Engineering.Customization.Contracts.Services;

namespace Lanrovel.Engineering.Customization.Lanrovel
{
    /// <summary>The company's own products offer every kind of connection, with the standard texts.</summary>
    public class CommunicationCustomization : ICommunicationCustomization, IEasyStarterCustomization
    {
        public ICommunicationCustomization Communication => this;

        public bool IsConnectionVisible(string connectionType)
        {
            return true;
        }

        public string GetConnectionText(string connectionType, CultureInfo language)
        {
            return null;
        }
    }
}
