namespace Lanrovel.Engineering.Firmware.Contracts.Strategies
{
    /// <summary>The progress of a download moved from the old to the new value.</summary>
    public delegate void ProgressChangedFirmwareEventHandler(uint oldValue, uint newValue);
}
