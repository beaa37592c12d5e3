namespace Lanrovel.Communication.Ld2.Shared.Contracts;

/// <summary>
/// Command for the channels' drivers.
/// </summary>
public enum DriverCommand
{
    None
}
