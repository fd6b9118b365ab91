using System.Text;
using System.Text.Json;
using GalviLix;
using PedalStub;

namespace GalviLix.Tests;

/// navigator.serial → NativeSerialBridge.Handle, como a MainForm entrega as mensagens {kind:'serial'}.
public class SerialTests : IDisposable
{
    private const string Usb = "/dev/ttyUSB7";
    private readonly Pedal _pedal = Pedal.Start("--usb", Usb);
    private readonly Page _page = new();
    private readonly NativeSerialBridge _bridge;
    private int _id;

    public SerialTests() => _bridge = new NativeSerialBridge(_page);

    public void Dispose()
    {
        _bridge.Dispose();
        _pedal.Dispose();
    }

    /// Manda uma operação e devolve a resposta: o trecho depois de "__galvilixSerialReply(id, ".
    private string Call(string op, string args = "")
    {
        int id = ++_id;
        using (JsonDocument msg = JsonDocument.Parse($"{{\"kind\":\"serial\",\"id\":{id},\"op\":\"{op}\"{args}}}"))
            _bridge.Handle(msg.RootElement);
        string reply = _page.WaitFor($"__galvilixSerialReply({id}, ");
        return reply.Substring(reply.IndexOf($"({id}, ") + $"({id}, ".Length);
    }

    [Fact]
    public void List_and_request_find_the_pedal_by_its_usb_ids()
    {
        string port = $"{{\"port\":\"{Usb}\",\"path\":\"{Usb}\",\"vid\":{0x1A86},\"pid\":{0x7523}}}";
        Assert.Contains(port, Call("list"));
        Assert.Equal($"true, {port})", Call("request", ",\"filters\":[{\"usbVendorId\":6790,\"usbProductId\":29987}]"));
        Assert.StartsWith("false, {\"name\":\"NotFoundError\"", Call("request", ",\"filters\":[{\"usbVendorId\":1}]"));
    }

    [Fact]
    public void Open_write_read_signals_and_close_drive_the_port()
    {
        string port = $",\"port\":\"{Usb}\"";
        Assert.Equal("true, true)", Call("open", port + ",\"baudRate\":115200"));
        Assert.Equal("true, true)", Call("write", port + ",\"data\":\"" + Convert.ToBase64String(Encoding.ASCII.GetBytes("ping")) + "\""));
        Assert.True(Page.Until(() => Echoed() == "ping", 5), "eco: " + Echoed());
        Assert.Equal("true, true)", Call("signals", port + ",\"dtr\":false,\"rts\":true"));
        Assert.Equal("true, true)", Call("close", port));
        Assert.StartsWith("false, {\"name\":\"InvalidStateError\",\"message\":\"porta fechada\"", Call("write", port + ",\"data\":\"AA==\""));
        Assert.StartsWith("false, {\"name\":\"TypeError\"", Call("piscar", port));
    }

    /// Os bytes que a página recebeu em __galvilixSerialData, na ordem.
    private string Echoed() => string.Concat(_page.Scripts.Where(s => s.StartsWith("window.__galvilixSerialData"))
        .Select(s => Encoding.ASCII.GetString(Convert.FromBase64String(s.Split('"')[3]))));

    [Fact]
    public void Plugging_and_unplugging_a_port_reaches_the_page_as_events()
    {
        // O polling roda no timer da janela: o programa inteiro, num processo seu.
        using var app = new App();
        app.Say("""{"kind":"serial","id":1,"op":"list"}""");
        app.Page.WaitFor("__galvilixSerialReply(1, true", 30);
        using (Pedal.Start("--usb", "/dev/ttyUSB8"))
            app.Page.WaitFor("__galvilixSerialEvent('connect', \"/dev/ttyUSB8\")");
        app.Page.WaitFor("__galvilixSerialEvent('disconnect', \"/dev/ttyUSB8\")");
    }
}
