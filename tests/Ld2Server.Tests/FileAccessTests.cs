/*
 * Tests file operations over an open connection: changing and listing directories, checking
 * existence and size, writing a file, reading it back as a stream of parts, and deleting files and
 * directories. A write is an init call followed by a client stream that ends with a hash, and
 * WriteAsync runs that sequence and reports whether the server accepted the hash. A second test
 * shows that file calls throw an RpcException once the connection has been closed.
 */
using System.Security.Cryptography;
using Google.Protobuf;
using Grpc.Core;
using Lanrovel.AdapterProtocol.gRPC.Generated;
using Xunit;

namespace Ld2Server.Tests;

public class FileAccessTests
{
    [Fact]
    public async Task DirectoriesFilesReadWriteAndDelete()
    {
        await using var server = await Ld2TestServer.StartAsync();
        var client = server.Client;
        var channel = server.Channel;
        const int id = Ld2TestServer.ClientId;
        var connection = await server.OpenConnectionAsync();

        // "../param/." resolves to /param, which becomes the current directory. Later relative
        // paths such as readme.txt resolve inside it.
        Assert.Equal("/param", (await client.ChangeCurrentDirectoryAsync(new ChangeCurrentDirectoryRequest { Client = id, HandleChannel = channel, HandleConnection = connection, Path = "../param/." })).Path);
        // An empty path lists the current directory. The listing also carries a raw line holding
        // type, size and name.
        var listing = await client.ReadDirectoryAsync(new ReadDirectoryRequest { Client = id, HandleChannel = channel, HandleConnection = connection, Path = "" });
        var readme = Assert.Single(listing.Content);
        Assert.Equal(("readme.txt", 26L, DirectoryEntryType.File, "f 26 readme.txt"), (readme.Name, readme.Size, readme.Type, listing.Raw));
        Assert.True((await client.GetFileExistsAsync(new FileExistsRequest { Client = id, HandleChannel = channel, HandleConnection = connection, Path = "readme.txt" })).Exists);
        Assert.Equal(26, (await client.GetFileSizeAsync(new FileSizeRequest { Client = id, HandleChannel = channel, HandleConnection = connection, Path = "/param/readme.txt" })).Size);

        // 1500 bytes counting 0 to 255 and wrapping around, so any reordering would show up when
        // the file is read back.
        var data = Enumerable.Range(0, 1500).Select(i => (byte)i).ToArray();
        Assert.True(await WriteAsync(server, connection, "data.bin", data, SHA256.HashData(data)));
        // A hash of 32 zero bytes does not match, so the write is rejected. The following
        // existence check shows that no file was left behind.
        Assert.False(await WriteAsync(server, connection, "bad.bin", data, new byte[32]));
        Assert.False((await client.GetFileExistsAsync(new FileExistsRequest { Client = id, HandleChannel = channel, HandleConnection = connection, Path = "bad.bin" })).Exists);
        var size = await client.GetDirectorySizeAsync(new DirectorySizeRequest { Client = id, HandleChannel = channel, HandleConnection = connection, Path = "/" });
        // The total of 1526 is data.bin (1500) plus readme.txt (26). Free space is 1 << 20 =
        // 1048576 minus that, i.e. 1047050.
        Assert.Equal((1526L, (1L << 20) - 1526), (size.Total, size.Free));

        // Read in blocks of the servo drive's read block size (512), the last with the file's hash.
        using var read = client.ReadFile(new ReadFileRequest { Client = id, HandleChannel = channel, HandleConnection = connection, FilePath = "data.bin", HashAlgorithmName = "SHA256" });
        var parts = await read.ResponseStream.ReadAllAsync().ToListAsync();
        // The parts carry 512, 512 and 476 bytes. Their running totals 512/1500, 1024/1500 and
        // 1500/1500 give 34, 68 and 100 percent.
        Assert.Equal([34, 68, 100], parts.Select(p => p.Percent));
        Assert.Equal(data, parts.SelectMany(p => p.Content).ToArray());
        Assert.Equal(SHA256.HashData(data), parts[^1].Hash.ToByteArray());

        // The second delete fails because the file is already gone. Deleting /param then removes
        // readme.txt along with it.
        Assert.True((await client.DeleteFileAsync(new DeleteFileRequest { Client = id, HandleChannel = channel, HandleConnection = connection, Path = "data.bin" })).Success);
        Assert.False((await client.DeleteFileAsync(new DeleteFileRequest { Client = id, HandleChannel = channel, HandleConnection = connection, Path = "data.bin" })).Success);
        Assert.True((await client.DeleteDirectoryAsync(new DeleteDirectoryRequest { Client = id, HandleChannel = channel, HandleConnection = connection, Path = "/param" })).Success);
        Assert.False((await client.GetFileExistsAsync(new FileExistsRequest { Client = id, HandleChannel = channel, HandleConnection = connection, Path = "/param/readme.txt" })).Exists);
    }

    [Fact]
    public async Task FileAccessNeedsAnOpenConnection()
    {
        await using var server = await Ld2TestServer.StartAsync();
        var connection = await server.OpenConnectionAsync();
        // The connection is closed using the handle it was opened with, so the next file call
        // targets a known but closed connection.
        await server.Client.OpenOrCloseConnectionAsync(new ConnectionOpenCloseRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel, HandleConnection = connection, DoOpen = false });
        await Assert.ThrowsAsync<RpcException>(async () => await server.Client.GetFileExistsAsync(new FileExistsRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel, HandleConnection = connection, Path = "/param/readme.txt" }));
    }

    /// <summary>
    /// Sends data in 1000-byte chunks, so 1500 bytes go as 1000 and 500, all under the file handle
    /// from WriteFileInitAsync. A last message holds only the hash, and the server's HashOk verdict
    /// is returned.
    /// </summary>
    private static async Task<bool> WriteAsync(Ld2TestServer server, ConnectionHandle connection, string path, byte[] data, byte[] hash)
    {
        var init = await server.Client.WriteFileInitAsync(new WriteFileInitRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel, HandleConnection = connection, FilePath = path, FileSize = data.Length, HashAlgorithmName = "SHA256" });
        using var write = server.Client.WriteFile();
        foreach (var chunk in data.Chunk(1000))
        {
            await write.RequestStream.WriteAsync(new WriteFileRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel, HandleConnection = connection, FileHandle = init.FileHandle, Content = ByteString.CopyFrom(chunk) });
        }
        await write.RequestStream.WriteAsync(new WriteFileRequest { Client = Ld2TestServer.ClientId, HandleChannel = server.Channel, HandleConnection = connection, FileHandle = init.FileHandle, Hash = ByteString.CopyFrom(hash) });
        // The request stream is completed, marking the hash message as the last one, before the
        // response is awaited.
        await write.RequestStream.CompleteAsync();
        return (await write.ResponseAsync).HashOk;
    }
}
