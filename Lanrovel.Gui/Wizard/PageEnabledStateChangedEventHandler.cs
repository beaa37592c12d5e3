namespace Lanrovel.Gui.Wizard
{
    /// <summary>A page asks to enable or disable the page with the identifier.</summary>
    public delegate void PageEnabledStateChangedEventHandler(bool enabled, string identifier);
}
