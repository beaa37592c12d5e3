/*
 * Reaches the controller's files through the OPC UA file transfer methods on nodes below its
 * Engineering Interface FS folder. Every operation runs through Run, which takes the session of an
 * OpcUaConnection and turns method-call, service and not-found failures into error results.
 * Writing creates missing folders one by one, then opens or creates the file and writes it in
 * pieces no larger than the session's MaxByteStringLength. Reading, and size by reading, gathers
 * pieces until an empty one, and the handle is always closed. Deletion browses the target's node
 * and calls Delete on its parent folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Infrastructure.ProgressNotification;
using Lanrovel.OpcUaClient.Contracts;
using Lanrovel.OpcUaClient.ControllerEngineeringInterface;
using Opc.Ua;

namespace Lanrovel.Adapters.Communication.OpcUa
{
    /// <summary>
    /// The controller's files over the OPC UA file transfer nodes below its Engineering Interface's
    /// FS node: a path such as "/tmp/a.bin" is the node "Objects/EngineeringItf/FS/tmp/a.bin". Files
    /// are read and written in pieces of the server's largest byte string.
    /// </summary>
    public class OpcUaFileAdapter : IDeviceFileServicesAdapter
    {
        /// <summary>
        /// The root node that every device path is joined under.
        /// </summary>
        private const string FileSystem = "Objects/EngineeringItf/FS";

        /// <summary>File open modes: read; write and erase the existing content.</summary>
        private const byte ReadMode = 1, WriteMode = 2 | 4;

        /// <inheritdoc />
        public Task<IResult<byte[]>> ReadFile(IConnection connection, string path, IProgress<Percentage> progress) => Task.Run(() =>
        {
            // Runs on the thread pool; progress is reported as 100 even when the result holds an
            // error.
            var result = Run(connection, (session, methods) => ReadAll(session, methods, NodePath(path)));
            progress?.Report(new Percentage(100));
            return result;
        });

        /// <summary>Writes the file, making the folders of its path that are missing.</summary>
        public IResult WriteFile(IConnection connection, string path, byte[] data, IProgress<Percentage> progress) => Run(connection, (session, methods) =>
        {
            // For "/tmp/x/a.bin" the names are tmp, x and a.bin; all but the last are folders,
            // created in turn below FS when missing.
            var names = Names(path);
            var directory = FileSystem;
            foreach (var name in names.Take(names.Length - 1))
            {
                if (!methods.NodeExists(null, directory + "/" + name))
                {
                    Call(methods, directory, "CreateDirectory", name);
                }

                directory += "/" + name;
            }

            var file = directory + "/" + names.Last();
            // An existing file is opened in write-and-erase mode, whose handle is the first
            // output; a new one comes from CreateFile with its open flag set, whose handle is the
            // second output.
            var handle = methods.NodeExists(null, file) ? Call(methods, file, "Open", WriteMode)[0] : Call(methods, directory, "CreateFile", names.Last(), true)[1];
            try
            {
                // With 10 bytes and a limit of 4, pieces of 4, 4 and 2 are written, reporting 40,
                // 80 and 100; the long product keeps large files from overflowing. Empty data
                // writes nothing but still creates, or erases and closes, the file.
                for (var offset = 0; offset < data.Length; offset += (int)session.MaxByteStringLength)
                {
                    var piece = new byte[Math.Min(session.MaxByteStringLength, data.Length - offset)];
                    Array.Copy(data, offset, piece, 0, piece.Length);
                    Call(methods, file, "Write", handle, piece);
                    progress?.Report(new Percentage((int)((offset + piece.Length) * 100L / data.Length)));
                }
            }
            finally
            {
                // The handle is closed in finally, so a failed Write does not leave the file open.
                Call(methods, file, "Close", handle);
            }

            // True is only the value; failures reach the caller as errors through Run.
            return true;
        });

        /// <inheritdoc />
        public IResult<uint> GetFileSize(IConnection connection, string path) =>
            Run(connection, (session, methods) => (uint)ReadAll(session, methods, NodePath(path)).Length);

        /// <inheritdoc />
        public IResult<bool> FileExists(IConnection connection, string path) => Run(connection, (session, methods) => methods.NodeExists(null, NodePath(path)));

        /// <inheritdoc />
        public IResult DeleteFile(IConnection connection, string path) => Delete(connection, path);

        /// <inheritdoc />
        public IResult DeleteDirectory(IConnection connection, string path) => Delete(connection, path);

        /// <summary>Runs the operation on the connection's session; its failure is the result's error.</summary>
        internal static IResult<T> Run<T>(IConnection connection, Func<ControllerSession, IOpcUaMethods, T> operation)
        {
            // Anything that is not an OpcUaConnection with a session fails here without calling
            // the operation.
            var session = (connection as OpcUaConnection)?.Session;
            if (session == null)
            {
                return new Result<T>(default, "The connection is not open");
            }

            try
            {
                // A fresh OpcUaMethods wraps the session for each operation.
                return new Result<T>(operation(session, new OpcUaMethods(session)));
            }
            catch (Exception e) when (e is OpcUaMethodsException || e is ServiceResultException || e is KeyNotFoundException)
            {
                // Only these three exception kinds become an error result with their message; any
                // other exception reaches the caller.
                return new Result<T>(default, e.Message);
            }
        }

        /// <summary>Deletes the file or folder through its folder's Delete method.</summary>
        private static IResult Delete(IConnection connection, string path) => Run(connection, (session, methods) =>
        {
            // For "/tmp/a.bin" the node ".../FS/tmp/a.bin" is looked up and passed to Delete on
            // ".../FS/tmp"; a top-level path deletes through FS itself.
            var names = Names(path);
            var node = new MethodsNodeSet(session).Browse(NodePath(path)) ?? throw new KeyNotFoundException(path + " was not found");
            Call(methods, string.Join("/", new[] { FileSystem }.Concat(names.Take(names.Length - 1))), "Delete", node);
            return true;
        });

        private static byte[] ReadAll(ControllerSession session, IOpcUaMethods methods, string file)
        {
            // Opened in read mode; the handle is the first output of Open.
            var handle = Call(methods, file, "Open", ReadMode)[0];
            var data = new List<byte>();
            try
            {
                byte[] piece;
                // Each Read asks for up to MaxByteStringLength bytes, and an empty piece marks the
                // end of the file.
                while ((piece = (byte[])Call(methods, file, "Read", handle, (int)session.MaxByteStringLength)[0]).Length > 0)
                {
                    data.AddRange(piece);
                }
            }
            finally
            {
                // Closed in finally, so a failed Read still releases the handle.
                Call(methods, file, "Close", handle);
            }

            return data.ToArray();
        }

        /// <summary>Calls the method of the node; a node or method that is not there is not found.</summary>
        private static IList<object> Call(IOpcUaMethods methods, string node, string method, params object[] arguments) =>
            methods.Call(null, node, method, arguments)?.ToList() ?? throw new KeyNotFoundException(node + " was not found");

        /// <summary>
        /// Both separators are accepted and empty segments dropped, so "\\tmp//a.bin" gives tmp and
        /// a.bin.
        /// </summary>
        private static string[] Names(string path) => path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// For example "tmp\\a.bin" becomes "Objects/EngineeringItf/FS/tmp/a.bin".
        /// </summary>
        private static string NodePath(string path) => string.Join("/", new[] { FileSystem }.Concat(Names(path)));
    }
}
