using System.IO;

namespace Lanrovel.Engineering.Customization.Contracts.Services
{
    /// <summary>The folders of a customized product.</summary>
    public interface ICustomizedFolder
    {
        /// <summary>The product's folder for the user's application data; it exists once read.</summary>
        DirectoryInfo ApplicationDirectory { get; }
    }
}
