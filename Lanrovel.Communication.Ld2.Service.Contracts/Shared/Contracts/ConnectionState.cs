/*
 * Whether a connection is open and whether its device was exchanged.
 */
namespace Lanrovel.Communication.Ld2.Shared.Contracts;

public readonly record struct ConnectionState(bool IsOpen, bool IsExchangedDevice);
