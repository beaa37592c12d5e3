// Stand-in for the controller's OPC UA server (a device, not rebuilt): its file system as OPC UA file
// transfer nodes. A file directory (FileDirectoryType) shows the folders and files of a local directory
// and has the methods CreateDirectory(name) -> node id, CreateFile(name, open) -> node id, file handle and
// Delete(node id); each file (FileType) has Open(mode) -> handle, Write(handle, bytes),
// Read(handle, length) -> bytes, GetPosition(handle), SetPosition(handle, position) and Close(handle).
// Open modes are bits: 1 read, 2 write, 4 erase existing, 8 append.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Opc.Ua;

namespace OpcUa.StandIn
{
    internal class UaFileDirectory : UaNode
    {
        private static readonly NodeId FileDirectoryType = new NodeId(13353u, 0);

        public UaFileDirectory(UaServer server, NodeId nodeId, string name, string directory)
            : base(server, nodeId, name, FileDirectoryType)
        {
            Directory = directory;
            AddMethod("CreateDirectory", (o, a) =>
            {
                var path = NewEntry(a[0]);
                System.IO.Directory.CreateDirectory(path);
                return new object[] { Server.Register(new UaFileDirectory(Server, ChildId((string)a[0]), (string)a[0], path)).NodeId };
            });
            AddMethod("CreateFile", (o, a) =>
            {
                var path = NewEntry(a[0]);
                File.WriteAllBytes(path, new byte[0]);
                var file = (UaFile)Server.Register(new UaFile(Server, ChildId((string)a[0]), (string)a[0], path));
                return new object[] { file.NodeId, Convert.ToBoolean(a[1]) ? file.Open(2) : 0u };
            });
            AddMethod("Delete", (o, a) =>
            {
                var path = (Server.Find((NodeId)a[0]) as UaFileDirectory)?.Directory ?? (Server.Find((NodeId)a[0]) as UaFile)?.Path;
                if (path == null || !path.StartsWith(Directory + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    throw new ServiceResultException(StatusCodes.BadNotFound);
                }
                if (File.Exists(path)) File.Delete(path);
                else System.IO.Directory.Delete(path, true);
                return new object[0];
            });
        }

        public string Directory { get; }

        internal override IEnumerable<UaNode> Children => base.Children.Concat(
            System.IO.Directory.GetDirectories(Directory).OrderBy(d => d)
                .Select(d => Server.Register(new UaFileDirectory(Server, ChildId(System.IO.Path.GetFileName(d)), System.IO.Path.GetFileName(d), d)))
                .Concat(System.IO.Directory.GetFiles(Directory).OrderBy(f => f)
                .Select(f => Server.Register(new UaFile(Server, ChildId(System.IO.Path.GetFileName(f)), System.IO.Path.GetFileName(f), f))))).ToList();

        private string NewEntry(object name)
        {
            var path = System.IO.Path.Combine(Directory, (string)name);
            if (File.Exists(path) || System.IO.Directory.Exists(path))
            {
                throw new ServiceResultException(StatusCodes.BadBrowseNameDuplicated);
            }
            return path;
        }
    }

    internal class UaFile : UaNode
    {
        private static readonly NodeId FileType = new NodeId(11575u, 0);

        public UaFile(UaServer server, NodeId nodeId, string name, string path)
            : base(server, nodeId, name, FileType)
        {
            Path = path;
            AddMethod("Open", (o, a) => new object[] { Open(Convert.ToByte(a[0])) });
            AddMethod("Close", (o, a) =>
            {
                Stream(a[0]).Dispose();
                Server.OpenFiles.Remove(Convert.ToUInt32(a[0]));
                return new object[0];
            });
            AddMethod("Write", (o, a) =>
            {
                var data = (byte[])a[1];
                Stream(a[0]).Write(data, 0, data.Length);
                return new object[0];
            });
            AddMethod("Read", (o, a) =>
            {
                var buffer = new byte[Convert.ToInt32(a[1])];
                var count = Stream(a[0]).Read(buffer, 0, buffer.Length);
                return new object[] { buffer.Take(count).ToArray() };
            });
            AddMethod("GetPosition", (o, a) => new object[] { (ulong)Stream(a[0]).Position });
            AddMethod("SetPosition", (o, a) =>
            {
                Stream(a[0]).Position = (long)Convert.ToUInt64(a[1]);
                return new object[0];
            });
        }

        public string Path { get; }

        /// <summary>Opens the file in the mode bits and gives its handle.</summary>
        public uint Open(byte mode)
        {
            var read = (mode & 1) != 0;
            var write = (mode & (2 | 8)) != 0;
            if (!read && !write)
            {
                throw new ServiceResultException(StatusCodes.BadInvalidArgument);
            }
            var access = read && write ? FileAccess.ReadWrite : read ? FileAccess.Read : FileAccess.Write;
            var stream = new FileStream(Path, write && (mode & 4) != 0 ? FileMode.Truncate : FileMode.Open, access);
            if ((mode & 8) != 0)
            {
                stream.Seek(0, SeekOrigin.End);
            }
            var handle = ++Server.LastFileHandle;
            Server.OpenFiles[handle] = stream;
            return handle;
        }

        private FileStream Stream(object handle)
        {
            return Server.OpenFiles.TryGetValue(Convert.ToUInt32(handle), out var stream) && stream.Name == System.IO.Path.GetFullPath(Path)
                ? stream
                : throw new ServiceResultException(StatusCodes.BadInvalidArgument);
        }
    }
}
