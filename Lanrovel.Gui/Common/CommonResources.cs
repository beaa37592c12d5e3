namespace Lanrovel.Gui.Common
{
    /// <summary>Texts that several tools and add-ins share.</summary>
    public static class CommonResources
    {
        public static string TabPageNameSecurity => "Security";

        public static string TabPageNameExtras => "Extras";
    }
}
