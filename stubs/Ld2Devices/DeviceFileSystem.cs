// Stand-in for the file system of a device on the "EASY ADS EtherCAT" bus, held in memory.
// Paths are absolute and '/'-separated, as the caller normalizes them.
namespace Ld2Devices;

public sealed class DeviceFileSystem
{
    public const long Capacity = 1 << 20;

    private readonly object sync = new();
    private readonly SortedDictionary<string, byte[]> files = new(StringComparer.Ordinal);
    private readonly SortedSet<string> directories = new(StringComparer.Ordinal) { "/" };

    public long Free
    {
        get { lock (sync) return Capacity - files.Values.Sum(f => (long)f.Length); }
    }

    public bool DirectoryExists(string path)
    {
        lock (sync) return directories.Contains(path);
    }

    public byte[]? ReadFile(string path)
    {
        lock (sync) return files.TryGetValue(path, out var data) ? data : null;
    }

    /// <summary>
    /// Creates or overwrites the file; false when its directory is missing, the path is a directory or there is no room.
    /// </summary>
    public bool WriteFile(string path, byte[] data)
    {
        lock (sync)
        {
            var old = files.TryGetValue(path, out var existing) ? existing.Length : 0;
            if (!directories.Contains(Parent(path)) || directories.Contains(path) || data.Length - old > Free)
            {
                return false;
            }
            files[path] = data;
            return true;
        }
    }

    public bool DeleteFile(string path)
    {
        lock (sync) return files.Remove(path);
    }

    /// <summary>
    /// Deletes the directory with all it holds; the root stays.
    /// </summary>
    public bool DeleteDirectory(string path)
    {
        lock (sync)
        {
            if (path == "/" || !directories.Remove(path))
            {
                return false;
            }
            directories.RemoveWhere(d => IsBelow(d, path));
            foreach (var file in files.Keys.Where(f => IsBelow(f, path)).ToList())
            {
                files.Remove(file);
            }
            return true;
        }
    }

    /// <summary>
    /// The directory's own entries: name, whether it is a file, and the file size.
    /// </summary>
    public IReadOnlyList<(string Name, bool IsFile, long Size)> List(string directory)
    {
        lock (sync)
        {
            return directories.Where(d => d != "/" && Parent(d) == directory).Select(d => (Name(d), false, 0L))
                .Concat(files.Where(f => Parent(f.Key) == directory).Select(f => (Name(f.Key), true, (long)f.Value.Length)))
                .ToList();
        }
    }

    /// <summary>
    /// Bytes of all files in the directory and below it.
    /// </summary>
    public long UsedIn(string directory)
    {
        lock (sync) return files.Where(f => IsBelow(f.Key, directory)).Sum(f => (long)f.Value.Length);
    }

    internal void AddDirectory(string path)
    {
        for (var dir = path; dir != "/"; dir = Parent(dir))
        {
            directories.Add(dir);
        }
    }

    internal void Add(string path, byte[] data)
    {
        AddDirectory(Parent(path));
        files[path] = data;
    }

    private static string Parent(string path)
    {
        var i = path.LastIndexOf('/');
        return i <= 0 ? "/" : path[..i];
    }

    private static string Name(string path) => path[(path.LastIndexOf('/') + 1)..];

    private static bool IsBelow(string path, string directory) => path.StartsWith(directory == "/" ? "/" : directory + "/", StringComparison.Ordinal);
}
