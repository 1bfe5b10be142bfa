using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using SELDANOR.Logger;

namespace SELDANOR.FTP
{
    /// <summary>
    /// Where an FTP server is, how to log in to it and how to secure the connection.
    /// </summary>
    public class FTPConnectionSettings
    {
        /// <summary>
        /// The server: a host name or address, with an optional port ("host:2121"), or an
        /// ftp:// address.
        /// </summary>
        public string Host { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Explicit FTPS (AUTH TLS).
        /// </summary>
        public bool EnableSsl { get; set; }

        /// <summary>
        /// With SSL, whether the server's certificate must be valid. The agent always asks for it
        /// (it sets this to EnableSsl), so the framework's own certificate check applies.
        /// </summary>
        public bool ValidateCertificate { get; set; } = true;
    }

    /// <summary>
    /// Creates folders on and uploads files to an FTP server, over FtpWebRequest (binary,
    /// passive).
    /// </summary>
    public class FTPClient
    {
        private const int BufferSize = 64 * 1024;


        public FTPClient(string host, string username, string password)
        {
            if (string.IsNullOrWhiteSpace(host))
                throw new ArgumentNullException("host");
            ConnectionInfo = new FTPConnectionSettings { Host = host, Username = username, Password = password };
        }

        public FTPConnectionSettings ConnectionInfo { get; private set; }

        /// <summary>
        /// Creates the folder (a path relative to the login folder; \ and / both separate) and
        /// the ones leading to it; those that exist are left as they are.
        /// </summary>
        public void CreateDirectory(string path)
        {
            string current = string.Empty;
            foreach (string segment in SplitPath(path))
            {
                current = current.Length == 0 ? segment : current + "/" + segment;
                try
                {
                    FtpWebRequest request = CreateRequest(current, WebRequestMethods.Ftp.MakeDirectory);
                    using (request.GetResponse())
                    {
                    }
                }
                catch (WebException ex)
                {
                    var response = ex.Response as FtpWebResponse;
                    // 550: the folder exists (or cannot be made; the upload then says so).
                    if (response == null || response.StatusCode != FtpStatusCode.ActionNotTakenFileUnavailable)
                        throw;
                    response.Close();
                }
            }
        }

        /// <summary>
        /// Uploads the local file into the remote folder, under its own name, replacing a file
        /// there; the progress callback gets the percentage sent (0 to 100) after each block.
        /// </summary>
        public void UploadFile(string localFilePath, string remoteFolder, Action<double> progress = null)
        {
            if (string.IsNullOrWhiteSpace(localFilePath))
                throw new ArgumentNullException("localFilePath");

            var remoteSegments = new List<string>(SplitPath(remoteFolder)) { Path.GetFileName(localFilePath) };
            string remotePath = string.Join("/", remoteSegments);

            using (FileStream file = File.OpenRead(localFilePath))
            {
                FtpWebRequest request = CreateRequest(remotePath, WebRequestMethods.Ftp.UploadFile);
                request.ContentLength = file.Length;
                Log.Info("Uploading {0} to {1}...", localFilePath, request.RequestUri);

                long total = file.Length, sent = 0;
                var buffer = new byte[BufferSize];
                using (Stream requestStream = request.GetRequestStream())
                {
                    int read;
                    while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        requestStream.Write(buffer, 0, read);
                        sent += read;
                        if (progress != null)
                            progress(total == 0 ? 100d : sent * 100d / total);
                    }
                }
                if (total == 0 && progress != null)
                    progress(100d);

                using (var response = (FtpWebResponse)request.GetResponse())
                {
                    Log.Info("Upload finished: {0}", response.StatusDescription);
                }
            }
        }

        private FtpWebRequest CreateRequest(string relativePath, string method)
        {
            string host = ConnectionInfo.Host.Trim();
            if (!host.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
                host = "ftp://" + host;

            var builder = new UriBuilder(host);
            string basePath = builder.Path.TrimEnd('/');
            builder.Path = basePath + "/" + relativePath;

            var request = (FtpWebRequest)WebRequest.Create(builder.Uri);
            request.Method = method;
            request.Credentials = new NetworkCredential(ConnectionInfo.Username ?? "anonymous", ConnectionInfo.Password ?? string.Empty);
            request.UseBinary = true;
            request.UsePassive = true;
            request.KeepAlive = false;
            request.EnableSsl = ConnectionInfo.EnableSsl;
            return request;
        }

        private static IEnumerable<string> SplitPath(string path)
        {
            return (path ?? string.Empty).Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
