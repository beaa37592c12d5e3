using System.Globalization;

namespace Lanrovel.OSLoader
{
    /// <summary>The texts of the numbered info and error messages (Info_0035, Error_0011, ...).</summary>
    internal static class FirmwareLoaderTextHandler
    {
        /// <summary>The info text of the number, with the data in its place holder; null when there is none.</summary>
        public static string GetInfoText(int messageId, string data)
        {
            string text = FirmwareLoaderInfo.ResourceManager.GetString(string.Format(CultureInfo.InvariantCulture, "Info_{0:D4}", messageId), FirmwareLoaderInfo.Culture);
            return text == null ? null : string.Format(CultureInfo.CurrentCulture, text, data);
        }

        /// <summary>The error text of the number; null when there is none.</summary>
        public static string GetErrorText(int messageId)
        {
            return FirmwareLoaderInfo.ResourceManager.GetString(string.Format(CultureInfo.InvariantCulture, "Error_{0:D4}", messageId), FirmwareLoaderInfo.Culture);
        }
    }
}
