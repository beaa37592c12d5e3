namespace Lanrovel.Communication.Ld2.Service.Contracts.Devices.FileAccess;

/// <summary>
/// A block of a file being read; the last one carries the hash of the whole file (empty without hash).
/// </summary>
public sealed record FilePart(long StartPosition, byte[] Data, bool IsLast, byte[] Hash);
