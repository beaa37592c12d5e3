/*
 * The free space of the device file system and the bytes used inside one directory.
 */
namespace Lanrovel.Communication.Ld2.Service.Contracts.Devices.FileAccess;

public sealed record DirectorySize(long TotalFree, long UsedInDirectory);
