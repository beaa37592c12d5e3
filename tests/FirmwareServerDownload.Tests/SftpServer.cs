using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace FirmwareServerDownload.Tests
{
    [CollectionDefinition(Collection)]
    public class SftpServerCollection : ICollectionFixture<SftpServer>
    {
        /// <summary>The tests that share the SFTP server, its user and the device's file system.</summary>
        public const string Collection = "SFTP server";
    }

    /// <summary>
    /// An openssh-server on 127.0.0.1 and 127.0.0.2 and a free port, with a configuration of its own: the user
    /// "sftp" (the Firmware Loader's SFTP user) logs in by password or by an RSA key with a
    /// passphrase and sees only the device's file system (Root: /tmp/tmp.firmware and
    /// /tmp/tmp.firmwarelog). Needs root, as the server does.
    /// </summary>
    public sealed class SftpServer : IDisposable
    {
        public const string User = "sftp";
        public const string Password = "device-secret";
        public const string Passphrase = "key-phrase";

        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FirmwareServerDownload" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly bool userMade;
        private readonly Process server;

        public SftpServer()
        {
            // A chroot folder and each folder above it must belong to root and be writable by no one else.
            this.Root = Directory.CreateDirectory(Path.Combine("/run", "lanrovel-sftp-" + Guid.NewGuid().ToString("N"))).FullName;
            Directory.CreateDirectory("/run/sshd");
            this.userMade = Run("id", "-u " + User, false) != 0;
            if (this.userMade)
            {
                Run("useradd", "--no-create-home --shell /usr/sbin/nologin " + User);
            }

            Run("sh", $"-c \"echo {User}:{Password} | chpasswd\"");
            Directory.CreateDirectory(Path.Combine(this.Root, "tmp", "tmp.firmware"));
            Directory.CreateDirectory(Path.Combine(this.Root, "tmp", "tmp.firmwarelog"));
            Run("chown", $"-R {User} {Path.Combine(this.Root, "tmp")}");

            this.KeyFile = Path.Combine(this.folder, "client_key");
            Run("ssh-keygen", $"-q -t rsa -b 2048 -m PEM -N {Passphrase} -f {this.KeyFile}");
            Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {Path.Combine(this.folder, "host_key")}");
            this.Port = FreePort();
            string config = Path.Combine(this.folder, "sshd_config");
            File.WriteAllText(config, string.Join("\n",
                $"Port {this.Port}",
                "ListenAddress 127.0.0.1",
                "ListenAddress 127.0.0.2",
                $"HostKey {Path.Combine(this.folder, "host_key")}",
                $"PidFile {Path.Combine(this.folder, "sshd.pid")}",
                $"AuthorizedKeysFile {this.KeyFile}.pub",
                "StrictModes no",
                "UsePAM no",
                "PasswordAuthentication yes",
                "KbdInteractiveAuthentication no",
                "PermitRootLogin no",
                "Subsystem sftp internal-sftp",
                $"Match User {User}",
                $"  ChrootDirectory {this.Root}",
                "  ForceCommand internal-sftp",
                string.Empty));
            this.server = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", $"-D -e -f {config}") { UseShellExecute = false, RedirectStandardError = true });
            this.server.ErrorDataReceived += (sender, e) => Console.WriteLine(e.Data);
            this.server.BeginErrorReadLine();
            for (int i = 0; i < 100 && !Listens(this.Port); i++)
            {
                Thread.Sleep(100);
            }
        }

        public int Port { get; }

        /// <summary>The device's file system, the server's root for the user.</summary>
        public string Root { get; }

        /// <summary>The user's private key (PEM, encrypted with <see cref="Passphrase"/>).</summary>
        public string KeyFile { get; }

        public void Dispose()
        {
            this.server.Kill();
            this.server.WaitForExit();
            if (this.userMade)
            {
                Run("userdel", User);
            }

            Directory.Delete(this.Root, true);
            Directory.Delete(this.folder, true);
        }

        /// <summary>Empties the folders the firmware is uploaded to and the device's log is written to.</summary>
        public void ClearDevice()
        {
            foreach (string file in Directory.GetFiles(Path.Combine(this.Root, "tmp"), "*", SearchOption.AllDirectories))
            {
                File.Delete(file);
            }
        }

        private static int Run(string program, string arguments, bool check = true)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (check && process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"{program} {arguments}: exit code {process.ExitCode}");
                }

                return process.ExitCode;
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool Listens(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
