/*
 * Runs a loopback HTTP server on a background thread that answers each request from the Files map
 * and logs its path and Range header in Requests. Publish places a package at /VERSION.zip and
 * rewrites /latest.json to point at it, so a test publishes before starting an install. App builds
 * the zip bodies and Sha256 gives the lowercase hex digest the manifest carries. Dispose closes
 * the listener, which makes GetContext throw and ends the serving loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace FengchaoSetup
{
    // Serves crafted manifests and packages on loopback, honouring Range, and records what was asked.
    internal sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Keyed by absolute URL path, such as "/1.0.0.zip" or "/latest.json".
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Each entry is the path, a space and the Range header, so a request without Range is
        /// logged as "/1.0.0.zip " with a trailing space.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        public readonly string Url;

        public Server()
        {
            // Port 0 lets the OS pick a free port; the probe is stopped so HttpListener can claim
            // that port through the prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // Background, so a thread blocked in GetContext does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                var range = context.Request.Headers["Range"];
                lock (Requests) Requests.Add(context.Request.Url.AbsolutePath + " " + range);
                byte[] body;
                if (!Files.TryGetValue(context.Request.Url.AbsolutePath, out body))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }
                // Only the open-ended "bytes=N-" form is read: "bytes=100-" loses its first six
                // characters and the trailing dash, giving 100.
                var start = range == null ? 0 : int.Parse(range.Substring(6).TrimEnd('-'));
                // A start of 0, from no Range or "bytes=0-", gets a plain 200 with the whole body.
                // For a 500-byte body and start 100, it sends 206 with "bytes 100-499/500" and the
                // last 400 bytes.
                if (start > 0)
                {
                    context.Response.StatusCode = 206;
                    context.Response.AddHeader("Content-Range", "bytes " + start + "-" + (body.Length - 1) + "/" + body.Length);
                }
                context.Response.ContentLength64 = body.Length - start;
                context.Response.OutputStream.Write(body, start, body.Length - start);
                context.Response.Close();
            }
        }

        // Publishes the package behind latest.json; fields given replace the true ones.
        public string Publish(string version, byte[] package, params object[] fields)
        {
            Files["/" + version + ".zip"] = package;
            var manifest = new Dictionary<string, object>
            {
                { "version", version }, { "url", Url + version + ".zip" }, { "sha256", Sha256(package) }, { "bytes", package.Length },
            };
            // Extra fields come in name/value pairs and overwrite the computed entry, e.g.
            // ("sha256", "not-a-digest").
            for (var i = 0; i < fields.Length; i += 2) manifest[(string)fields[i]] = fields[i + 1];
            Files["/latest.json"] = Encoding.UTF8.GetBytes(Json.Of(manifest));
            return Url + "latest.json";
        }

        // A package of the app, unique to each call so no test reuses another's download.
        public static byte[] App(string version, params string[] extra)
        {
            // Entries must sit under this versioned root folder; extra names are added as given,
            // so a test can place entries outside it or escaping it.
            var prefix = "闪信 · 蜂巢-v" + version + "/";
            var names = new List<string> { prefix + "闪信 · 蜂巢.exe", prefix + "resources/app.asar" };
            names.AddRange(extra);
            using (var buffer = new MemoryStream())
            {
                using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create))
                {
                    foreach (var name in names)
                    {
                        // Each entry holds the version and a fresh GUID, so every call yields a
                        // package with a different digest. The tests read the leading version to
                        // tell installs apart.
                        using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                            writer.Write(version + " " + Guid.NewGuid());
                    }
                }
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// 64 lowercase hex characters with no dashes, the form written into the manifest and used
        /// for cache file names.
        /// </summary>
        public static string Sha256(byte[] data)
        {
            using (var hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
