using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ApplicationLoader.Tests
{
    /// <summary>
    /// The FTP server of a controller: Debian's vsftpd on a free port of 127.0.0.1 (or the port given), anonymous
    /// users allowed to write, its files in a folder of the test; with a user given, only that local user logs in
    /// (made for the server, its home the files' folder). Run as root (as vsftpd needs).
    /// </summary>
    internal sealed class FtpServer : IDisposable
    {
        private readonly Process server;
        private readonly string user;

        public FtpServer(string folder, int port = 0, string user = null, string password = null)
        {
            this.Root = Directory.CreateDirectory(Path.Combine(folder, "ftp", "root")).FullName;
            string empty = Directory.CreateDirectory(Path.Combine(folder, "ftp", "empty")).FullName;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            this.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            this.user = user;
            if (user != null)
            {
                Process.Start("useradd", $"-M -d {this.Root} -s /bin/sh {user}").WaitForExit();
                Process.Start("sh", $"-c \"echo {user}:{password} | chpasswd; chown {user} {this.Root}\"").WaitForExit();
            }

            string configuration = Path.Combine(folder, "ftp", "vsftpd.conf");
            File.WriteAllText(configuration, string.Join("\n",
                "listen=YES", "listen_address=127.0.0.1", "listen_port=" + this.Port, "background=NO", "seccomp_sandbox=NO", "secure_chroot_dir=" + empty,
                "anonymous_enable=" + (user == null ? "YES" : "NO"), "no_anon_password=YES", "anon_root=" + this.Root, "write_enable=YES", "anon_upload_enable=YES",
                "anon_mkdir_write_enable=YES", "anon_other_write_enable=YES", "anon_umask=022", "force_dot_files=YES", "local_enable=" + (user == null ? "NO" : "YES"),
                "local_umask=022") + "\n");
            this.server = Process.Start(new ProcessStartInfo("vsftpd", configuration) { UseShellExecute = false });
            for (int waited = 0; waited < 50 && !this.IsListening(); waited++)
            {
                Thread.Sleep(100);
            }
        }

        public string Root { get; }

        public int Port { get; }

        /// <summary>Puts a file on the server; its folders may be written by the anonymous user.</summary>
        public void Put(string path, string content)
        {
            string file = Path.Combine(this.Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
            Process.Start("chmod", "-R a+w \"" + Path.GetDirectoryName(file) + "\"").WaitForExit();
        }

        /// <summary>The file's content; null where the server has none.</summary>
        public string Get(string path)
        {
            string file = Path.Combine(this.Root, path);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        public void Dispose()
        {
            this.server.Kill();
            this.server.WaitForExit();
            if (this.user != null)
            {
                Process.Start("userdel", this.user).WaitForExit();
            }
        }

        private bool IsListening()
        {
            try
            {
                new TcpClient("127.0.0.1", this.Port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
