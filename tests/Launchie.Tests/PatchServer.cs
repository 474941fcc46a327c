/*
 * Serves a fresh temp folder over HTTP on a loopback port for the tests. The constructor starts an
 * HttpListener and runs Serve in the background, and tests add content with Write and WriteZip.
 * Serve answers one request at a time. It records each request's headers, then answers with an
 * override from Statuses, a bare 200 or 404, or the file's bytes. Dispose closes the listener,
 * which ends Serve's loop, and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Launchie.Tests
{
    /// <summary>
    /// A patch server for the tests: serves a temp folder over HTTP on 127.0.0.1.
    /// </summary>
    public sealed class PatchServer : IDisposable
    {
        private readonly HttpListener _Listener = new HttpListener();

        public readonly string Root = Directory.CreateTempSubdirectory("patch-server").FullName;

        /// <summary>
        /// Field initializers run before the constructor body, so Url is set when its prefix is
        /// registered.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + FreePort();

        public readonly ConcurrentQueue<NameValueCollection> SeenHeaders = new ConcurrentQueue<NameValueCollection>();

        /// <summary>
        /// Paths that are answered with a status of their own, such as 500, instead of their file.
        /// </summary>
        public readonly ConcurrentDictionary<string, int> Statuses = new ConcurrentDictionary<string, int>();

        public PatchServer()
        {
            // HttpListener prefixes must end with "/".
            this._Listener.Prefixes.Add(this.Url + "/");
            this._Listener.Start();
            Task.Run(this.Serve);
        }

        /// <summary>
        /// Binding to port 0 makes the OS choose a free port, which is read and then released.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Write(string path, string text)
        {
            string file = Path.Combine(this.Root, path);
            // Creates parent folders for nested paths such as "1.0_1.1/patch.zip".
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        /// <summary>
        /// Writes a zip whose entries hold the given texts, and returns its bytes.
        /// </summary>
        public byte[] WriteZip(string path, Dictionary<string, string> entries)
        {
            string file = Path.Combine(this.Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                foreach (KeyValuePair<string, string> entry in entries)
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry.Key).Open()))
                        writer.Write(entry.Value);
                }
            }
            // The bytes are read only after the archive is disposed, so they are the finished zip.
            return File.ReadAllBytes(file);
        }

        private void Serve()
        {
            while (this._Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext blocks until a request arrives and throws once Dispose closes the
                    // listener, which ends the loop.
                    context = this._Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // Headers are recorded for every request, including ones answered with an override
                // or 404.
                this.SeenHeaders.Enqueue(context.Request.Headers);
                HttpListenerResponse response = context.Response;
                response.KeepAlive = false;
                // "/1.0_1.1/patch.zip" becomes "1.0_1.1/patch.zip", which is both the Statuses key
                // and the path under Root.
                string path = context.Request.Url.AbsolutePath.TrimStart('/');
                string file = Path.Combine(this.Root, path);
                int status;
                if (this.Statuses.TryGetValue(path, out status) || !File.Exists(file))
                {
                    // Without an override, status stays 0: an existing folder gets 200 and
                    // anything else gets 404. An entry such as versions.txt → 500 wins even when
                    // the file exists.
                    response.StatusCode = status != 0 ? status : Directory.Exists(file) ? 200 : 404;
                    response.Close();
                    continue;
                }
                byte[] body = File.ReadAllBytes(file);
                // Content-Length is set for HEAD as well, so a HEAD request reports the size
                // without a body.
                response.ContentLength64 = body.Length;
                if (context.Request.HttpMethod != "HEAD")
                    response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
        }

        public void Dispose()
        {
            this._Listener.Close();
            // The existence check lets Dispose run twice, as when a test closes the server early
            // and xUnit disposes it again.
            if (Directory.Exists(this.Root))
                Directory.Delete(this.Root, true);
        }
    }
}
