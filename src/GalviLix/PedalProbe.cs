using System.Text.Json;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace GalviLix
{
    /// <summary>
    /// Sonda um host candidato: GET {host}/api/info. O pedal responde {"id": unidade, "ap": true
    /// quando o pedido entrou pelo AP próprio dele}.
    /// </summary>
    public static class PedalProbe
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public sealed class Reach
        {
            public Reach(string host, string id, bool viaAp) { Host = host; Id = id; ViaAp = viaAp; }
            public string Host { get; }
            public string Id { get; }
            public bool ViaAp { get; }

            /// <summary>Sem sessão viva para comparar (null) vale qualquer unidade.</summary>
            public bool SameUnit(Reach? other) => other == null || string.Equals(Id, other.Id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>null em qualquer falha: sem resposta em 1,5 s, cancelado, não-2xx ou sem id.</summary>
        public static async Task<Reach?> Probe(string host, CancellationToken ct)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(1.5));
                using HttpResponseMessage res = await Http.GetAsync(host.TrimEnd('/') + "/api/info", cts.Token);
                if (!res.IsSuccessStatusCode) return null;
                using JsonDocument doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                JsonElement root = doc.RootElement;
                string? id = root.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() : null;
                if (string.IsNullOrEmpty(id)) return null;
                return new Reach(host, id!, root.TryGetProperty("ap", out var ap) && ap.ValueKind == JsonValueKind.True);
            }
            catch { return null; }
        }
    }
}
