using System.Globalization;

namespace Lanrovel.Engineering
{
    /// <summary>
    /// Cultures of the user: number and date formats, and the language of texts.
    /// </summary>
    public static class CultureSettings
    {
        public static CultureInfo RegionalSettings => CultureInfo.CurrentCulture;

        public static CultureInfo Language => CultureInfo.CurrentUICulture;
    }
}
