namespace Lanrovel.Communication.Ld2.Shared.Contracts;

/// <summary>
/// Error code of an item access: 0 none, below 0x100 a driver error (SoltanoError), 0x100 an unknown handle.
/// </summary>
public readonly record struct ErrorCode(uint Value)
{
    public static readonly ErrorCode None = new(0);

    public static readonly ErrorCode UnknownHandle = new(0x100);
}
