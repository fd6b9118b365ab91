using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GalviLix
{
    /// <summary>
    /// Entra no AP próprio do pedal pelo netsh do Windows. Status(estado, mensagem) sai da thread
    /// de trabalho: "not-found", "connecting", "joined" ou "failed". Só os rótulos "SSID" são lidos:
    /// o netsh traduz os outros.
    /// </summary>
    public sealed class WifiJoiner
    {
        public event Action<string, string>? Status;

        public void Connect() => _ = Task.Run(Join);

        private void Join()
        {
            try
            {
                string? ssid = Regex.Matches(Netsh("wlan show networks"), @"^\s*SSID\s+\d+\s*:\s*(.+?)\s*$", RegexOptions.Multiline)
                    .Cast<Match>().Select(m => m.Groups[1].Value)
                    .FirstOrDefault(s => s.StartsWith("GALVILIX", StringComparison.OrdinalIgnoreCase));
                if (ssid == null) { Raise("not-found", "Nenhuma rede GALVILIX por perto. O pedal está ligado?"); return; }

                // Perfil de rede aberta para o SSID do pedal.
                string xml = Path.Combine(Path.GetTempPath(), $"galvilix-wifi-{Guid.NewGuid():N}.xml");
                string name = SecurityElement.Escape(ssid);
                File.WriteAllText(xml,
                    "<?xml version=\"1.0\"?>\r\n<WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\">" +
                    $"<name>{name}</name><SSIDConfig><SSID><name>{name}</name></SSID></SSIDConfig>" +
                    "<connectionType>ESS</connectionType><connectionMode>manual</connectionMode>" +
                    "<MSM><security><authEncryption><authentication>open</authentication><encryption>none</encryption>" +
                    "<useOneX>false</useOneX></authEncryption></security></MSM></WLANProfile>");
                try { Netsh($"wlan add profile filename=\"{xml}\" user=current"); }
                finally { try { File.Delete(xml); } catch { } }
                Netsh($"wlan connect name=\"{ssid}\"");
                Raise("connecting", $"Conectando em {ssid}...");

                // Confirma pela interface: até 15 s, uma olhada por segundo.
                var joined = new Regex(@"^\s*SSID\s*:\s*" + Regex.Escape(ssid) + @"\s*$", RegexOptions.Multiline);
                for (int i = 0; i < 15; i++)
                {
                    Thread.Sleep(1000);
                    if (joined.IsMatch(Netsh("wlan show interfaces"))) { Raise("joined", ssid); return; }
                }
                Raise("failed", $"Não conectou em {ssid}.");
            }
            catch (Exception ex) { Raise("failed", ex.Message); }
        }

        private void Raise(string state, string message)
        {
            Log.Info($"wifi: {state} {message}");
            Status?.Invoke(state, message);
        }

        /// <summary>Roda o netsh sem janela e devolve a saída; código de saída não-zero vira exceção.</summary>
        private static string Netsh(string args)
        {
            var psi = new ProcessStartInfo("netsh", args)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            };
            using Process p = Process.Start(psi)!;
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException($"netsh {args}: {output.Trim()}");
            return output;
        }

        /// <summary>Abre as configurações de Wi-Fi do sistema.</summary>
        public void OpenSettings()
        {
            try { Process.Start(new ProcessStartInfo("ms-settings:network-wifi") { UseShellExecute = true }); }
            catch (Exception ex) { Log.Info("wifi: nao abriu as configuracoes: " + ex.Message); }
        }
    }
}
