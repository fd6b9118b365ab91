using System.Net;
using System.Net.Sockets;
using System.Text;
using GalviLix;

namespace GalviLix.Tests;

public class LocalWebServerTests : IDisposable
{
    private readonly string _root;
    private readonly LocalWebServer _server;

    public LocalWebServerTests()
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        _root = Directory.CreateDirectory(Path.Combine(dir, "web")).FullName;
        File.WriteAllText(Path.Combine(_root, "index.html"), "<p>editor</p>");
        File.WriteAllText(Path.Combine(_root, "app.js"), "var x = 1;");
        File.WriteAllText(Path.Combine(dir, "segredo.txt"), "fora da raiz");
        _server = new LocalWebServer(_root);
        _server.Start();
    }

    public void Dispose() => _server.Dispose();

    /// Pedidos em sequência numa só conexão; devolve cada resposta (cabeçalho + corpo).
    private List<string> Requests(params string[] requests)
    {
        using var tcp = new TcpClient("127.0.0.1", _server.Port);
        NetworkStream s = tcp.GetStream();
        var answers = new List<string>();
        foreach (string req in requests)
        {
            byte[] b = Encoding.ASCII.GetBytes(req + "\r\n\r\n");
            s.Write(b, 0, b.Length);
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)s.ReadByte());
            int length = int.Parse(head.ToString().Split('\n').First(l => l.StartsWith("Content-Length:")).Substring(15).Trim());
            var body = new byte[req.StartsWith("HEAD") ? 0 : length];
            for (int n = 0; n < body.Length;) n += s.Read(body, n, body.Length - n);
            answers.Add(head + Encoding.UTF8.GetString(body));
        }
        return answers;
    }

    [Fact]
    public void Serves_the_bundle_with_mime_types_on_one_kept_alive_connection()
    {
        var r = Requests("GET /app.js HTTP/1.1\r\nHost: localhost", "GET / HTTP/1.1\r\nHost: localhost", "HEAD /index.html HTTP/1.1\r\nHost: localhost");
        Assert.StartsWith("HTTP/1.1 200 OK", r[0]);
        Assert.Contains("Content-Type: text/javascript; charset=utf-8", r[0]);
        Assert.EndsWith("var x = 1;", r[0]);
        Assert.Contains("Content-Type: text/html; charset=utf-8", r[1]);
        Assert.EndsWith("<p>editor</p>", r[1]);
        Assert.Contains("Content-Length: 13", r[2]);
        Assert.EndsWith("\r\n\r\n", r[2]);
    }

    [Fact]
    public void Unknown_or_escaping_paths_are_404_and_other_methods_405()
    {
        Assert.StartsWith("HTTP/1.1 404", Requests("GET /nada.js HTTP/1.1")[0]);
        Assert.StartsWith("HTTP/1.1 404", Requests("GET /%2e%2e/segredo.txt HTTP/1.1")[0]);
        Assert.StartsWith("HTTP/1.1 405", Requests("POST /index.html HTTP/1.1\r\nContent-Length: 0")[0]);
    }

    [Fact]
    public void Takes_the_next_port_when_the_preferred_one_is_busy()
    {
        _server.Dispose();
        var busy = new TcpListener(IPAddress.Loopback, LocalWebServer.PreferredPorts[0]);
        busy.Start();
        try
        {
            using var next = new LocalWebServer(_root);
            next.Start();
            Assert.Equal(LocalWebServer.PreferredPorts[1], next.Port);
        }
        finally { busy.Stop(); }
    }
}
