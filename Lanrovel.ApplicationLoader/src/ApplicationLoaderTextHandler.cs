/*
 * Maps numeric message ids to texts from the loader's Texts resources. An id becomes a zero-padded
 * four-digit key with an "Error_" or "Info_" prefix, so 42 gives "Error_0042". The overloads
 * differ only in their fallback: the plain one returns whatever the lookup gives, one falls back
 * to the message handler's own text, and one to a default supplied by the caller.
 */
using System.Globalization;
using Lanrovel.Engineering.ApplicationData.Contracts.Model;

namespace Lanrovel.ApplicationLoader
{
    internal static class ApplicationLoaderTextHandler
    {
        public static string GetErrorText(int errorNumber)
        {
            // This overload has no fallback, so a missing key gives null.
            string resourceName = string.Format(CultureInfo.InvariantCulture, "Error_{0:D4}", errorNumber);
            return Lanrovel.ApplicationLoader.Resources.Texts.ResourceManager.GetString(resourceName);
        }

        public static string GetErrorText(IMessageHandler messageHandler)
        {
            // A null handler yields an empty string, not null.
            if (messageHandler != null)
            {
                string resourceName = string.Format(CultureInfo.InvariantCulture, "Error_{0:D4}", messageHandler.MessageId);
                string localizedText = Lanrovel.ApplicationLoader.Resources.Texts.ResourceManager.GetString(resourceName);

                // An empty resource string counts as missing, just like an absent key.
                if (!string.IsNullOrEmpty(localizedText))
                {
                    return localizedText;
                }
                else
                {
                    return messageHandler.Message;
                }
            }

            return "";
        }

        public static string GetErrorText(int errorNumber, string defaultText)
        {
            string resourceName = string.Format(CultureInfo.InvariantCulture, "Error_{0:D4}", errorNumber);
            string localizedText = Lanrovel.ApplicationLoader.Resources.Texts.ResourceManager.GetString(resourceName);
            if (!string.IsNullOrEmpty(localizedText))
            {
                return localizedText;
            }

            return defaultText;
        }

        public static string GetInfoText(int infoId, string data)
        {
            string resourceName = string.Format(CultureInfo.InvariantCulture, "Info_{0:D4}", infoId);
            string text = Lanrovel.ApplicationLoader.Resources.Texts.ResourceManager.GetString(resourceName);
            string resourceText = text;

            // The text is formatted only when both it and data are non-empty; otherwise the raw
            // text, which may be null, is returned.
            if (!string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(data))
            {
                // data fills the {0} placeholder, so a text "Loading {0}" with "a.bin" gives
                // "Loading a.bin".
                resourceText = string.Format(CultureInfo.InvariantCulture, text, data);
            }

            return resourceText;
        }
    }
}
