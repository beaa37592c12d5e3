using System;

namespace Lanrovel.Engineering.Customization.Contracts.Services
{
    /// <summary>A customization that cannot be found or read.</summary>
    public class CustomizationException : Exception
    {
        public CustomizationException(string message)
            : base(message)
        {
        }
    }
}
