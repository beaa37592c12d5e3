/*
 * The answer to starting a file read: the transfer handle and the file's total length in bytes.
 */
namespace Lanrovel.Communication.Ld2.Service.Contracts.Devices.FileAccess;

public sealed record ReadFileStart(FileHandle Handle, long Size);
