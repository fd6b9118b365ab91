using GalviLix;

namespace GalviLix.Tests;

/// GALVILIXWifi.connectAP() → AppController.HandleWifiAction("connect"), com o netsh de stubs/ no PATH.
public class WifiTests
{
    private static string Join(string state) => $"'galvilix-wifi-join',{{detail:{{\"state\":\"{state}\"";

    [Fact]
    public void Connect_joins_the_pedal_access_point_step_by_step()
    {
        var page = new Page();
        using var controller = new AppController(page, Env.Settings());
        controller.HandleWifiAction("connect");
        page.WaitFor(Join("joined"), 20);
        Assert.Equal(["connecting", "joined"], page.Scripts.Where(s => s.Contains("galvilix-wifi-join"))
            .Select(s => s.Contains(Join("joined")) ? "joined" : s.Contains(Join("connecting")) ? "connecting" : s));
    }

    [Fact]
    public void Connect_without_a_pedal_network_reports_not_found()
    {
        Environment.SetEnvironmentVariable("WLAN_NETWORKS", "Casa Vizinho");
        try
        {
            var page = new Page();
            using var controller = new AppController(page, Env.Settings());
            controller.HandleWifiAction("connect");
            page.WaitFor(Join("not-found"));
        }
        finally { Environment.SetEnvironmentVariable("WLAN_NETWORKS", null); }
    }
}
