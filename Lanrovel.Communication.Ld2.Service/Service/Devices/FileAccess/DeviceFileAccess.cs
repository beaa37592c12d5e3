/*
 * Serves a connection's device file system: changing directory, listing, deleting, size queries
 * and chunked transfers. Every path passes through FullPath, which resolves it against the current
 * directory. A read loads the whole file when it starts and hands it out in blocks of the
 * connection's read block size, with the hash sent alongside the last block. A write collects its
 * parts in memory and writes the file only at the end, after checking the hash. Each transfer is
 * kept under a handle, numbered from 1, until it finishes.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Ld2Devices;
using Lanrovel.Communication.Ld2.Service.Cache;
using Lanrovel.Communication.Ld2.Service.Contracts.Devices.FileAccess;

namespace Lanrovel.Communication.Ld2.Service.Devices.FileAccess;

/// <summary>
/// One client's file access to a device: its current directory and its open file transfers.
/// </summary>
public sealed class DeviceFileAccess(Connection connection, DeviceFileSystem files) : IDeviceFileAccess
{
    private readonly ConcurrentDictionary<FileHandle, Transfer> transfers = new();
    /// <summary>
    /// Always absolute and normalized, because it is only ever set from a FullPath result.
    /// </summary>
    private string current = "/";
    private int lastHandle;

    public Task<string> ChangeCurrentDirectoryAsync(string path)
    {
        var full = FullPath(path);
        // The current directory only changes when the target exists, so a failed change leaves it
        // as it was.
        current = files.DirectoryExists(full) ? full : throw new DirectoryNotFoundException(full);
        return Task.FromResult(current);
    }

    public Task<bool> DeleteDirectoryAsync(string path) => Task.FromResult(files.DeleteDirectory(FullPath(path)));

    public Task<bool> DeleteFileAsync(string path) => Task.FromResult(files.DeleteFile(FullPath(path)));

    public Task<DirectorySize> GetDirectorySizeAsync(string path) => Task.FromResult(new DirectorySize(files.Free, files.UsedIn(FullPath(path))));

    /// <summary>
    /// Existence is tested by reading the whole file.
    /// </summary>
    public Task<bool> FileExistsAsync(string path) => Task.FromResult(files.ReadFile(FullPath(path)) != null);

    public Task<FileSize> GetFileSizeAsync(string path) => Task.FromResult(new FileSize(ReadFile(path).Length));

    public Task<DirectoryContent> GetDirectoryAsync(string path)
    {
        var full = FullPath(path);
        if (!files.DirectoryExists(full))
        {
            throw new DirectoryNotFoundException(full);
        }
        var entries = files.List(full).Select(e => new DirectoryContentEntry(e.Name, e.IsFile, e.Size)).ToList();
        // The raw form has one line per entry: 'f' or 'd', then the size, then the name, for
        // example "f 120 log.txt".
        var raw = string.Join("\n", entries.Select(e => $"{(e.IsFile ? 'f' : 'd')} {e.Size} {e.Name}"));
        return Task.FromResult(new DirectoryContent(raw, entries));
    }

    public Task<ReadFileStart> StartReadFileAsync(string path, string hashAlgorithmName)
    {
        // A missing file throws FileNotFoundException before any handle is created.
        var data = ReadFile(path);
        var handle = Add(new Transfer(FullPath(path), hashAlgorithmName) { Data = data });
        return Task.FromResult(new ReadFileStart(handle, data.Length));
    }

    public Task<FilePart> ReadFilePartAsync(FileHandle handle)
    {
        var transfer = Get(handle);
        var start = transfer.Position;
        // Each part is at most ReadBlockSize bytes: a 1000-byte file with a block size of 400
        // arrives as 400, 400 and 200. An empty file yields a single empty part, which is already
        // the last.
        var part = transfer.Data.AsSpan(start, Math.Min(connection.ReadBlockSize, transfer.Data.Length - start)).ToArray();
        transfer.Position += part.Length;
        var isLast = transfer.Position == transfer.Data.Length;
        // The finished transfer is removed, so reading this handle again throws.
        if (isLast)
        {
            transfers.TryRemove(handle, out _);
        }
        // The hash covers the whole file and comes only with the last part. An empty algorithm
        // name gives an empty hash.
        return Task.FromResult(new FilePart(start, part, isLast, isLast ? Hash(transfer.HashName, transfer.Data) : []));
    }

    public Task<WriteFileStart> StartWriteFileAsync(string path, uint size, string hashAlgorithmName)
    {
        // The size only presets the buffer's capacity; the data written may turn out longer or
        // shorter.
        var handle = Add(new Transfer(FullPath(path), hashAlgorithmName) { Written = new MemoryStream((int)size) });
        return Task.FromResult(new WriteFileStart(handle, hashAlgorithmName));
    }

    /// <summary>
    /// Parts are appended in the order of the calls and carry no offset, so they must arrive in
    /// sequence.
    /// </summary>
    public Task WriteFilePartAsync(FileHandle handle, byte[] data) => Get(handle).Written.WriteAsync(data).AsTask();

    public Task<bool> EndWriteFileAsync(FileHandle handle, byte[] hash)
    {
        // The transfer is removed before any check, so a failed hash or write also ends it and the
        // client must start again.
        var transfer = transfers.TryRemove(handle, out var t) ? t : throw new InvalidOperationException($"No file transfer {handle.Value}");
        var data = transfer.Written.ToArray();
        // The check is skipped when the client sends no hash or no algorithm was named. Otherwise
        // a mismatch returns false without writing the file.
        var hashOk = hash.Length == 0 || transfer.HashName.Length == 0 || Hash(transfer.HashName, data).SequenceEqual(hash);
        return Task.FromResult(hashOk && files.WriteFile(transfer.Path, data));
    }

    /// <summary>
    /// The name must be an algorithm the platform knows, such as SHA256; any other name makes
    /// HashData throw.
    /// </summary>
    private static byte[] Hash(string algorithm, byte[] data) => algorithm.Length == 0 ? [] : CryptographicOperations.HashData(new HashAlgorithmName(algorithm), data);

    private byte[] ReadFile(string path) => files.ReadFile(FullPath(path)) ?? throw new FileNotFoundException(FullPath(path));

    private FileHandle Add(Transfer transfer)
    {
        var handle = new FileHandle(Interlocked.Increment(ref lastHandle));
        transfers[handle] = transfer;
        return handle;
    }

    private Transfer Get(FileHandle handle) => transfers.TryGetValue(handle, out var transfer) ? transfer : throw new InvalidOperationException($"No file transfer {handle.Value}");

    /// <summary>
    /// The absolute, normalized path: relative paths start at the current directory, "." and ".." are resolved.
    /// </summary>
    private string FullPath(string path)
    {
        // Backslashes become slashes first, so Windows-style paths work as well.
        path = path.Replace('\\', '/');
        var segments = new List<string>();
        // Empty segments are dropped, so repeated slashes collapse. With the current directory
        // "/a/b", "../c" becomes "/a/b/../c" and resolves to "/a/c".
        foreach (var segment in (path.StartsWith('/') ? path : current + "/" + path).Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == "..")
            {
                // A ".." at the root stays at the root, so "/../x" resolves to "/x".
                if (segments.Count > 0)
                {
                    segments.RemoveAt(segments.Count - 1);
                }
            }
            else if (segment != ".")
            {
                segments.Add(segment);
            }
        }
        // When no segments are left, the result is "/".
        return "/" + string.Join('/', segments);
    }

    /// <summary>
    /// The state of one transfer: reads use Data and Position, and writes use Written.
    /// </summary>
    private sealed class Transfer(string path, string hashName)
    {
        public string Path { get; } = path;

        public string HashName { get; } = hashName;

        public byte[] Data { get; init; } = [];

        public MemoryStream Written { get; init; } = new();

        public int Position { get; set; }
    }
}
