namespace Lanrovel.Communication.Ld2.Shared.Contracts;

/// <summary>
/// Handle of a client; 0 is none.
/// </summary>
public readonly record struct ClientHandle(int Value)
{
    public bool IsEmpty => Value == 0;
}
