/*
 * The answer to starting a file write: the transfer handle and the hash algorithm name that the
 * end of the write will check against.
 */
namespace Lanrovel.Communication.Ld2.Service.Contracts.Devices.FileAccess;

public sealed record WriteFileStart(FileHandle Handle, string HashName);
