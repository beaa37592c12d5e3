/*
 * Wraps FtpWebRequest to list, read, write and delete files and to check and create folders on an
 * FTP server. Every call builds a fresh request with the same credentials and passive mode. The
 * bool-returning members turn any WebException into false. ListContent and ReadFileOnServer let
 * WebExceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace Lanrovel.Engineering.StrategyLibrary.Common
{
    /// <summary>
    /// The files of an FTP server, as one user (passive mode). Folder listings are read in the Unix form
    /// ("drwxr-xr-x 2 user group 4096 Dec 13 15:04 name").
    /// </summary>
    public class FtpHandler
    {
        /// <summary>
        /// Attached to every request built by Request.
        /// </summary>
        private readonly NetworkCredential credentials;

        /// <summary>
        /// The second argument is used as the password of the credential.
        /// </summary>
        public FtpHandler(string user, string security)
        {
            this.credentials = new NetworkCredential(user, security);
        }

        /// <summary>The folder's entries, without "." and "..".</summary>
        public List<FileStruct> ListContent(Uri folder)
        {
            // Any network or server error from the listing reaches the caller.
            string listing = this.Text(folder, WebRequestMethods.Ftp.ListDirectoryDetails);
            // Each line is split on white space into at most nine fields, so a name with spaces
            // stays whole. For example, "drwxr-xr-x 2 u g 4096 Dec 13 15:04 my dir" gives the name
            // "my dir" and IsDirectory true. Lines with fewer than nine fields, such as "total 8",
            // are dropped.
            return listing.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split((char[])null, 9, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length == 9 && fields[8] != "." && fields[8] != "..")
                .Select(fields => new FileStruct { Name = fields[8], IsDirectory = fields[0].StartsWith("d", StringComparison.Ordinal) })
                .ToList();
        }

        /// <summary>
        /// The whole file is buffered in memory before the list is built.
        /// </summary>
        public List<byte> ReadFileOnServer(Uri file)
        {
            using (var content = new MemoryStream())
            {
                using (WebResponse response = this.Request(file, WebRequestMethods.Ftp.DownloadFile).GetResponse())
                using (Stream stream = response.GetResponseStream())
                {
                    stream.CopyTo(content);
                }

                return new List<byte>(content.ToArray());
            }
        }

        public bool DeleteFileOnServer(Uri file)
        {
            return this.Done(file, WebRequestMethods.Ftp.DeleteFile);
        }

        /// <summary>Whether the server cannot change into the folder.</summary>
        public bool CheckIfFtpFolderIsMissing(Uri folder)
        {
            // A trailing slash is added so that the listing request addresses the folder itself.
            // Any WebException counts as a missing folder, not only a real absence.
            return !this.Done(folder.AbsoluteUri.EndsWith("/", StringComparison.Ordinal) ? folder : new Uri(folder.AbsoluteUri + "/"), WebRequestMethods.Ftp.ListDirectory);
        }

        /// <summary>Creates the folder, and the folders above it that are missing.</summary>
        public bool CreateDirectory(Uri folder)
        {
            // Starts from the server root and keeps the scheme, host and port of the folder.
            var path = new UriBuilder(folder) { Path = "/" };
            foreach (string segment in folder.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                path.Path += segment + "/";
                if (this.CheckIfFtpFolderIsMissing(path.Uri) && !this.Done(path.Uri, WebRequestMethods.Ftp.MakeDirectory))
                {
                    return false;
                }
            }

            return true;
        }

        public bool WriteDataToFtpServer(Uri file, byte[] data)
        {
            try
            {
                FtpWebRequest request = this.Request(file, WebRequestMethods.Ftp.UploadFile);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                // The upload is only confirmed once the server's response has been received after
                // the stream is closed.
                request.GetResponse().Close();
                return true;
            }
            catch (WebException)
            {
                // Only WebExceptions are turned into false; a null data array throws to the
                // caller.
                return false;
            }
        }

        /// <summary>
        /// A new request is built for every operation because a WebRequest cannot be sent twice.
        /// </summary>
        private FtpWebRequest Request(Uri uri, string method)
        {
            var request = (FtpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.Credentials = this.credentials;
            request.UsePassive = true;
            return request;
        }

        private string Text(Uri uri, string method)
        {
            using (WebResponse response = this.Request(uri, method).GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private bool Done(Uri uri, string method)
        {
            try
            {
                this.Request(uri, method).GetResponse().Close();
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }
    }
}
