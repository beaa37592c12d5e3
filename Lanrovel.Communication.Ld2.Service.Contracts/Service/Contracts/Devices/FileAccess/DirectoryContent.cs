namespace Lanrovel.Communication.Ld2.Service.Contracts.Devices.FileAccess;

/// <summary>
/// A directory's entries, and the device's listing of them ("f SIZE NAME" or "d 0 NAME" lines).
/// </summary>
public sealed record DirectoryContent(string RawData, IReadOnlyList<DirectoryContentEntry> Entries);
