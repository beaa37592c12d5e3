using System;
using System.IO;
using Lanrovel.Engineering.Customization.Contracts.Services;

namespace Lanrovel.Engineering.Customization.Lanrovel
{
    /// <summary>
    /// Folders of a product of the company: the application folder is
    /// "&lt;user's application data&gt;/Lanrovel/&lt;product name&gt;".
    /// </summary>
    public class CustomizedFolder : ICustomizedFolder
    {
        private readonly string productName;

        public CustomizedFolder(string productName)
        {
            this.productName = productName;
        }

        public DirectoryInfo ApplicationDirectory => Directory.CreateDirectory(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanrovel", this.productName));
    }
}
