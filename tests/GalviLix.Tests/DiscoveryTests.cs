using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using GalviLix;
using PedalStub;

namespace GalviLix.Tests;

/// AppController como a MainForm o junta: editor carregado, depois procura o pedal (rede privada de stubs/lan).
public class DiscoveryTests
{
    private const string Lost = "window.GALVILIX_NETWORK_LOST()";
    private static string SetApi(string host) => $"window.GALVILIX_SET_API(\"{host}\")";

    private static (AppController, Page) Loaded(Settings settings)
    {
        var page = new Page();
        var controller = new AppController(page, settings);
        controller.EditorDidFinishLoading();
        return (controller, page);
    }

    [Fact]
    public void Pedal_on_the_lan_found_by_mdns_is_handed_to_the_page_and_remembered()
    {
        using Pedal pedal = Pedal.Start("--id", "LAN1", "--lan", "10.77.0.1:8181");
        var (controller, page) = Loaded(Env.Settings());
        using (controller) page.WaitFor(SetApi("http://10.77.0.1:8181"));
        Assert.True(Page.Until(() => new Settings().LastApiHost == "http://10.77.0.1:8181", 2));
    }

    [Fact]
    public void Pedal_only_on_its_access_point_wins_after_the_window()
    {
        using Pedal pedal = Pedal.Start("--id", "AP1", "--ap", "127.0.0.2:8182");
        var started = DateTime.UtcNow;
        var (controller, page) = Loaded(Env.Settings("http://127.0.0.2:8182"));
        using (controller) page.WaitFor(SetApi("http://127.0.0.2:8182"));
        Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(1.5));
    }

    [Fact]
    public void Remembered_lan_host_of_the_same_unit_beats_its_access_point()
    {
        using Pedal pedal = Pedal.Start("--id", "BOTH", "--lan", "10.77.0.1:8183", "--ap", "127.0.0.2:8184");
        var (controller, page) = Loaded(Env.Settings("http://127.0.0.2:8184", last: "http://10.77.0.1:8183"));
        using (controller) page.WaitFor(SetApi("http://10.77.0.1:8183"), 1.4);
        Assert.DoesNotContain(page.Scripts, s => s.Contains("8184"));
    }

    [Fact]
    public void Without_a_pedal_the_page_hears_the_network_is_lost()
    {
        var (controller, page) = Loaded(Env.Settings());
        using (controller) page.WaitFor(Lost);
        Assert.DoesNotContain(page.Scripts, s => s.Contains("GALVILIX_SET_API"));
    }

    [Fact]
    public void A_pedal_that_goes_away_is_lost_only_at_the_second_missed_probe()
    {
        Pedal pedal = Pedal.Start("--id", "GONE", "--lan", "10.77.0.1:8185");
        var (controller, page) = Loaded(Env.Settings());
        using (controller)
        {
            page.WaitFor(SetApi("http://10.77.0.1:8185"));
            pedal.Dispose();
            controller.ProbeAndLoad();
            Thread.Sleep(4000);   // a primeira falta (≈2,2 s) é tolerada
            Assert.DoesNotContain(page.Scripts, s => s.Contains(Lost));
            page.WaitFor(Lost);   // a segunda, 2,5 s depois, avisa a página
        }
    }

    [Fact]
    public async Task Mdns_answer_cut_short_still_yields_the_records_before_the_cut()
    {
        static byte[] Name(string n) => n.Split('.').SelectMany(l => new[] { (byte)l.Length }.Concat(Encoding.ASCII.GetBytes(l))).Concat(new byte[] { 0 }).ToArray();
        static IEnumerable<byte> Rec(string name, int type, byte[] data) =>
            Name(name).Concat(new byte[] { 0, (byte)type, 0, 1, 0, 0, 0, 120, 0, (byte)data.Length }).Concat(data);
        byte[] answer = new byte[] { 0, 0, 0x84, 0, 0, 0, 0, 3, 0, 0, 0, 1 }
            .Concat(Rec("_http._tcp.local", 12, Name("galvilix-cut._http._tcp.local")))
            .Concat(Rec("galvilix-cut._http._tcp.local", 33, new byte[] { 0, 0, 0, 0, 0x1F, 0x90 }.Concat(Name("galvilix-cut.local")).ToArray()))
            .Concat(Rec("galvilix-cut.local", 1, new byte[] { 10, 77, 0, 1 }))
            .Concat(Name("galvilix-cut.local")).Concat(new byte[] { 0, 16, 0, 1 })   // registro adicional cortado
            .ToArray();
        using var responder = new UdpClient(AddressFamily.InterNetwork);
        responder.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        responder.Client.Bind(new IPEndPoint(IPAddress.Any, 5353));
        responder.JoinMulticastGroup(IPAddress.Parse("224.0.0.251"), IPAddress.Parse("10.77.0.1"));
        _ = Task.Run(async () =>
        {
            UdpReceiveResult q = await responder.ReceiveAsync();
            await responder.SendAsync(answer, answer.Length, q.RemoteEndPoint);
        });

        List<string> found = await MdnsDiscovery.Discover(TimeSpan.FromSeconds(1), CancellationToken.None);
        Assert.Equal(["http://10.77.0.1:8080"], found);
    }
}
