namespace Lanrovel.Engineering.Firmware.Contracts.Strategies
{
    /// <summary>The progress of a download now runs from minimum to maximum, shown with the text.</summary>
    public delegate void ProgressLimitsChangedEventHandler(uint minimum, uint maximum, string text);
}
