namespace Lanrovel.Communication.Ld2.Service.Contracts.Handles;

/// <summary>
/// A connection: its handle, its id (the device address) and whether the device has a file system.
/// </summary>
public sealed record ConnectionInfo(ConnectionHandle Handle, string Id, bool SupportsFileAccess);
