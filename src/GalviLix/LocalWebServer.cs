/*
 * Binds loopback listeners on the first usable port, starts one accept loop per listener, and
 * serves each accepted connection on its own task. Each connection reads request heads until the
 * client closes, errors out or asks to close. Paths are mapped to files under the normalized root,
 * checked to stay inside it, and answered with fixed headers and a MIME type chosen by extension.
 * The single token created by Start, cancelled by Dispose together with stopping the listeners,
 * ends the loops.
 */
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalviLix
{
    /// <summary>
    /// Servidor HTTP/1.1 mínimo, somente leitura, para servir o bundle web do GalviLix. Serve os
    /// arquivos do bundle por caminho (/assets/app-xxxx.js); "/" vira index.html e o resto que
    /// não existe dá 404. Só GET/HEAD. Escuta em 127.0.0.1 e [::1] na primeira porta livre
    /// entre 8765 e 8768. Conexões keep-alive.
    /// </summary>
    public sealed class LocalWebServer : IDisposable
    {
        // portas tentadas em ordem; a primeira é a preferida
        public static readonly ushort[] PreferredPorts = { 8765, 8766, 8767, 8768 };
        /// <summary>
        /// Both listeners share this port, so BaseUrl works whichever loopback address "localhost"
        /// resolves to.
        /// </summary>
        public ushort Port { get; private set; }
        public Uri BaseUrl => new Uri($"http://localhost:{Port}/");

        private readonly string _root;
        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        private CancellationTokenSource _cts;

        /// <summary>
        /// The root is made absolute so that the prefix check in WriteResponse compares like with
        /// like.
        /// </summary>
        public LocalWebServer(string webRoot) => _root = Path.GetFullPath(webRoot);

        /// <summary>
        /// Only index.html is checked; other bundle files are looked up per request.
        /// </summary>
        public bool WebRootExists => File.Exists(Path.Combine(_root, "index.html"));

        public void Start()
        {
            _cts = new CancellationTokenSource();
            // v4 primeiro, depois ::1 na mesma porta. IPv6 ocupado → próxima porta;
            // SO sem IPv6 fica só com a escuta v4.
            foreach (ushort p in PreferredPorts)
            {
                TcpListener v4 = null, v6 = null;
                try
                {
                    // ExclusiveAddressUse stops another socket from sharing the port.
                    v4 = new TcpListener(IPAddress.Loopback, p)
                        { ExclusiveAddressUse = true };
                    v4.Start();
                }
                catch (SocketException)
                {
                    // Any IPv4 socket error moves on to the next port.
                    v4?.Stop();
                    continue;
                }
                try
                {
                    v6 = new TcpListener(IPAddress.IPv6Loopback, p)
                        { ExclusiveAddressUse = true };
                    v6.Start();
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse ||
                                                 ex.SocketErrorCode == SocketError.AccessDenied)
                {
                    // porta ocupada no IPv6: libera a v4 e tenta a próxima
                    v6?.Stop();
                    // The IPv4 listener is released so that this port is not held while the next
                    // one is tried.
                    v4.Stop();
                    Log.Info($"servidor local: porta {p} ocupada no IPv6, tentando a proxima");
                    continue; // → próxima porta
                }
                catch (SocketException)
                {
                    // Any other IPv6 error is treated as no IPv6 support, and the server keeps the
                    // IPv4 listener alone.
                    v6 = null; // SO sem IPv6: v4-only
                }
                Port = p;
                if (p != PreferredPorts[0])
                    Log.Info($"servidor local: porta {PreferredPorts[0]} ocupada por outro programa;" +
                             $" usando {p} (dados locais do editor ficam separados)");
                _listeners.Add(v4);
                if (v6 != null) _listeners.Add(v6);
                // The accept loops are not awaited; they end when their listener stops.
                foreach (var l in _listeners) _ = AcceptLoop(l, _cts.Token);
                return;
            }
            // Reached only when all four ports failed; Program shows this message.
            throw new InvalidOperationException("Nenhuma porta local livre para a UI (8765-8768).");
        }

        public void Dispose()
        {
            _cts?.Cancel();
            // Stopping a listener makes its pending accept throw, which ends its AcceptLoop
            // through the catch.
            foreach (var l in _listeners) { try { l.Stop(); } catch { } }
            _listeners.Clear();
        }

        // ---------------- loop de conexão/request ----------------

        private async Task AcceptLoop(TcpListener listener, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                // No token is passed to the accept, so cancellation alone does not unblock it;
                // stopping the listener does.
                try { client = await listener.AcceptTcpClientAsync(); }
                catch { break; }
                // Each connection gets its own task so that a slow client does not block new
                // accepts.
                _ = Task.Run(() => Serve(client, ct), ct); // mantém o loop de accept livre
            }
        }

        private async Task Serve(TcpClient client, CancellationToken ct)
        {
            using (client)
            {
                // NoDelay disables Nagle batching, so small responses go out immediately.
                client.NoDelay = true;
                using var stream = client.GetStream();
                try
                {
                    // keep-alive: continua lendo as requests do mesmo cliente.
                    while (!ct.IsCancellationRequested)
                    {
                        string head = await ReadHead(stream, ct);
                        if (head == null) return; // cliente fechou ou header enorme
                        // An empty head leaves no lines, so lines[0] throws and the outer catch
                        // drops the connection.
                        var lines = head.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
                        var parts = lines[0].Split(' ');
                        if (parts.Length < 2) return;
                        string method = parts[0], target = parts[1];
                        // Any Connection header whose value contains "close" ends the connection
                        // after this response.
                        bool close = lines.Skip(1).Any(l =>
                            l.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase) &&
                            l.Contains("close", StringComparison.OrdinalIgnoreCase));
                        await WriteResponse(stream, method, target, ct);
                        if (close) return;
                    }
                }
                catch (Exception) { /* cliente caiu no meio; descarta */ }
            }
        }

        private static async Task<string> ReadHead(NetworkStream s, CancellationToken ct)
        {
            // Heads are capped at 8192 bytes; a full buffer with no blank line returns null and
            // closes the connection.
            var buf = new byte[8192];
            int total = 0;
            while (total < buf.Length)
            {
                int n;
                try { n = await s.ReadAsync(buf.AsMemory(total, buf.Length - total), ct); }
                catch { return null; }
                if (n <= 0) return null;
                total += n;
                string txt = Encoding.ASCII.GetString(buf, 0, total);
                int i = txt.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                // The head ends at the first blank line; for example, "GET / HTTP/1.1\r\nHost:
                // x\r\n\r\n" yields the two header lines.
                if (i >= 0) return txt.Substring(0, i);
            }
            return null;
        }

        // ---------------- resposta ----------------

        private async Task WriteResponse(NetworkStream s, string method, string target, CancellationToken ct)
        {
            // Every method except GET and HEAD gets a 405.
            if (method != "GET" && method != "HEAD")
            {
                await Send(s, 405, "text/plain; charset=utf-8",
                    Encoding.UTF8.GetBytes("Method Not Allowed"), headOnly: method == "HEAD", ct);
                return;
            }
            string path = target;
            // The query is cut before unescaping, so "/assets/a%20b.js?v=2" becomes "/assets/a
            // b.js" while an escaped %3F stays part of the name.
            int q = path.IndexOf('?');
            if (q >= 0) path = path.Substring(0, q);
            path = Uri.UnescapeDataString(path);
            if (path == "/" || path.Length == 0) path = "/index.html"; // shell SPA
            // Leading slashes are trimmed so that Path.Combine does not treat the request as a
            // rooted path and drop the root.
            string full = Path.GetFullPath(Path.Combine(_root,
                path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator keeps a sibling such as "C:\app\web2\x" from passing a prefix
            // check against "C:\app\web".
            string rootDir = _root.EndsWith(Path.DirectorySeparatorChar) ? _root : _root + Path.DirectorySeparatorChar;
            // Paths outside the root and missing files get the same 404, compared ignoring case.
            if (!full.StartsWith(rootDir, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            {
                await Send(s, 404, "text/plain; charset=utf-8",
                    Encoding.UTF8.GetBytes("Not Found"), headOnly: method == "HEAD", ct);
                return;
            }
            // The whole file is read into memory before sending.
            byte[] body = await File.ReadAllBytesAsync(full, ct);
            await Send(s, 200, Mime(full), body, headOnly: method == "HEAD", ct);
        }

        private static async Task Send(NetworkStream s, int status, string type,
                                       byte[] body, bool headOnly, CancellationToken ct)
        {
            // Only 200, 404 and 405 are produced here; any other code would be labelled "OK".
            string statusText = status switch { 200 => "OK", 404 => "Not Found", 405 => "Method Not Allowed", _ => "OK" };
            string head =
                $"HTTP/1.1 {status} {statusText}\r\n" +
                $"Content-Type: {type}\r\n" +
                $"Content-Length: {body.Length}\r\n" +
                "Cache-Control: no-cache\r\n" +
                "X-Content-Type-Options: nosniff\r\n" +
                "Connection: keep-alive\r\n\r\n";
            // HEAD still gets the real Content-Length, but the body is skipped.
            await s.WriteAsync(Encoding.ASCII.GetBytes(head), ct);
            if (!headOnly) await s.WriteAsync(body, ct);
            await s.FlushAsync(ct);
        }

        /// <summary>
        /// Unknown extensions become octet-stream, and with the nosniff header the browser will not
        /// guess another type.
        /// </summary>
        private static string Mime(string path) =>
            Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".html" => "text/html; charset=utf-8",
                ".js" => "text/javascript; charset=utf-8",
                ".css" => "text/css; charset=utf-8",
                ".json" => "application/json; charset=utf-8",
                ".webmanifest" => "application/manifest+json",
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".webp" => "image/webp",
                ".svg" => "image/svg+xml",
                ".ico" => "image/x-icon",
                ".txt" => "text/plain; charset=utf-8",
                ".woff2" => "font/woff2",
                _ => "application/octet-stream",
            };
    }
}
