namespace Lanrovel.Communication.Ld2.Service.Contracts.Devices.FileAccess;

/// <summary>
/// File access to a device. Paths are '/'-separated, relative to the current directory unless they start with '/'.
/// Files are read in blocks of the device's read block size; a hash is computed by algorithm name (e.g. "SHA256").
/// </summary>
public interface IDeviceFileAccess
{
    /// <summary>
    /// Changes the current directory and gives its full path.
    /// </summary>
    Task<string> ChangeCurrentDirectoryAsync(string path);

    Task<bool> DeleteDirectoryAsync(string path);

    Task<bool> DeleteFileAsync(string path);

    Task<DirectorySize> GetDirectorySizeAsync(string path);

    Task<bool> FileExistsAsync(string path);

    Task<FileSize> GetFileSizeAsync(string path);

    Task<DirectoryContent> GetDirectoryAsync(string path);

    Task<ReadFileStart> StartReadFileAsync(string path, string hashAlgorithmName);

    Task<FilePart> ReadFilePartAsync(FileHandle handle);

    Task<WriteFileStart> StartWriteFileAsync(string path, uint size, string hashAlgorithmName);

    Task WriteFilePartAsync(FileHandle handle, byte[] data);

    /// <summary>
    /// Stores the written file when the hash matches (or none is given); false otherwise or when the device refuses it.
    /// </summary>
    Task<bool> EndWriteFileAsync(FileHandle handle, byte[] hash);
}
