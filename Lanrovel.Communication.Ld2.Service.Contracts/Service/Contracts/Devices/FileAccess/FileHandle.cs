/*
 * Identifies one open file transfer; DeviceFileAccess numbers these from 1 upward.
 */
namespace Lanrovel.Communication.Ld2.Service.Contracts.Devices.FileAccess;

public readonly record struct FileHandle(int Value);
