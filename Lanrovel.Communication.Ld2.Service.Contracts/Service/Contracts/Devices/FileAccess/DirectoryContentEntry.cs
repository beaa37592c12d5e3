/*
 * One entry of a directory listing: its name, whether it is a file, and its size.
 */
namespace Lanrovel.Communication.Ld2.Service.Contracts.Devices.FileAccess;

public sealed record DirectoryContentEntry(string Name, bool IsFile, long Size);
