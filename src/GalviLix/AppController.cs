/*
 * Decides which pedal API host the embedded editor should use and pushes it into the page by
 * running JavaScript. Probes run on the thread pool through FindPedal, and their results, Wi-Fi
 * status and network events are posted back to the captured UI context so that state changes
 * happen on that thread. ProbeAndLoad is fed by three timers, each gated by Active: an 800 ms
 * debounce after a real network change or a confirmed Wi-Fi join, a 2.5 s retry after a single
 * miss, and a 20 s idle loop. A generation counter that is bumped on network reprobes discards
 * results that began on an earlier network. Hosts found before the editor loads are held and
 * replayed by EditorDidFinishLoading.
 */
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace GalviLix
{
    /// <summary>
    /// Cérebro da conectividade: descoberta de host por ondas + preferência de mesma
    /// unidade + debounce + janela de preferência AP + probe ocioso.
    /// </summary>
    public sealed class AppController : IDisposable
    {
        /// <summary>
        /// Runs JavaScript in the editor page and reports whether the editor is loaded;
        /// DeliverApiHost buffers results until it is.
        /// </summary>
        private readonly IEditorHost _host;
        private readonly Settings _settings;
        private readonly WifiJoiner _wifi = new WifiJoiner();

        private string _currentApiHost;          // null = editor fora da rede
        /// <summary>
        /// The flag is separate from _pendingApiHost because a pending null is meaningful (network
        /// lost), so a null host alone cannot mean "nothing pending".
        /// </summary>
        private string _pendingApiHost;
        private bool _hasPendingApi;
        public string CurrentApiHost => _currentApiHost;

        /// <summary>
        /// _probing blocks overlapping probes; _pendingReprobe records a request made during a
        /// probe so that exactly one more probe runs when it ends.
        /// </summary>
        private bool _probing, _pendingReprobe;
        /// <summary>
        /// Consecutive misses; any success resets it to zero.
        /// </summary>
        private int _failedProbes;
        public bool Active { get; set; } = true;
        private int _networkGeneration;          // sobe a cada troca de interface; descarta achado antigo
        private string _lastNetSignature;
        /// <summary>
        /// Each source is replaced on restart, and cancelling the old one drops its pending delay,
        /// idle loop or probe result.
        /// </summary>
        private CancellationTokenSource _reprobeCts, _idleCts, _probeCts;

        // contexto da thread dos forms: o probe/job rodam no pool; tudo que toca o editor
        // é postado ali.
        private readonly SynchronizationContext _ui;

        public AppController(IEditorHost host, Settings settings)
        {
            _host = host; _settings = settings;
            // Off a UI thread this falls back to a plain SynchronizationContext, whose Post queues
            // callbacks to the thread pool.
            _ui = SynchronizationContext.Current ?? new SynchronizationContext();

            // Wi-Fi status can arrive on any thread, so both the page event and the reprobe are
            // posted.
            _wifi.Status += (state, msg) => Post(() =>
            {
                WifiJoinStatus(state, msg);
                // re-probe defensivo ao confirmar a conexão
                if (state == "joined") ScheduleNetworkReprobe();
            });
            // rede mudou: debounce + re-probe
            NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            // Records the network baseline, so the first real change re-probes.
            OnNetworkChanged(null, EventArgs.Empty);
            // The first idle probe fires 20 s after construction.
            StartIdleProbe();
        }

        public void Dispose()
        {
            // NetworkChange events are static, so without unsubscribing they would keep this
            // instance alive and keep firing.
            NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            // Cancelling _probeCts does not stop FindPedal at once, but its result is dropped
            // because delivery checks the token.
            _idleCts?.Cancel(); _reprobeCts?.Cancel(); _probeCts?.Cancel();
        }

        private void Post(Action a) => _ui.Post(_ => a(), null);

        public void HandleWifiAction(string action)
        {
            // Any other action string is ignored.
            if (action == "connect") _wifi.Connect(); else if (action == "settings") _wifi.OpenSettings();
        }

        private void WifiJoinStatus(string state, string message)
        {
            // window.dispatchEvent(new CustomEvent('galvilix-wifi-join', { detail: { state, message } }))
            string payload = JsonSerializer.Serialize(new { state, message });
            // The payload is JSON, so its strings are escaped for inlining; the doubled braces are
            // interpolation escapes. For state "joined" and message "ok" this yields
            // detail:{"state":"joined","message":"ok"}.
            _host.RunJs($"window.dispatchEvent(new CustomEvent('galvilix-wifi-join',{{detail:{payload}}}))");
        }

        // --- ciclo de vida do editor ---

        public void EditorDidFinishLoading()
        {
            // A freshly loaded page has no API set, so the host is cleared first; this makes
            // DeliverApiHost see a change and call GALVILIX_SET_API again.
            string snapshot = _currentApiHost;
            _currentApiHost = null; // editor (recém-)carregado ainda não sabe resolver
            // A buffered result wins over the old host, and a buffered null sends the network-lost
            // signal.
            if (_hasPendingApi) { _hasPendingApi = false; string p = _pendingApiHost; _pendingApiHost = null; DeliverApiHost(p); }
            else if (snapshot != null) DeliverApiHost(snapshot);
            ProbeAndLoad();
        }

        /// <summary>
        /// The reprobe bumps the generation, which discards any probe that was started before
        /// activation.
        /// </summary>
        public void BecameActive() { Active = true; ScheduleNetworkReprobe(); }

        public void BecameInactive() { Active = false; }

        // --- descoberta de host ---

        public void ProbeAndLoad()
        {
            // Requests made during a probe coalesce into one follow-up run.
            if (_probing) { _pendingReprobe = true; return; }
            _probing = true;
            // Values are copied here so that the background task reads no fields.
            int generation = _networkGeneration;
            string saved = _settings.LastApiHost, current = _currentApiHost, ap = _settings.ApHost;
            _probeCts?.Cancel();
            var cts = _probeCts = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                string apiHost = null;
                // Any exception counts as no host found.
                try { apiHost = await FindPedal(current, saved, ap, cts.Token); } catch { }
                Post(() =>
                {
                    _probing = false;
                    // The result is ignored if the network changed since the start or a newer
                    // probe or Dispose cancelled this one.
                    if (generation == _networkGeneration && !cts.IsCancellationRequested)
                    {
                        // Every success is persisted to disk, even when the host is unchanged.
                        if (apiHost != null) { _failedProbes = 0; _settings.LastApiHost = apiHost; DeliverApiHost(apiHost); }
                        else
                        {
                            _failedProbes++;
                            // With a host already set, the first miss retries after 2.5 s without
                            // bumping the generation, and the second consecutive miss reports the
                            // loss. With no host set, the first miss reports it at once.
                            if (_failedProbes >= 2 || _currentApiHost == null) DeliverApiHost(null);
                            else ScheduleReprobe(TimeSpan.FromSeconds(2.5), false);
                        }
                    }
                    // When inactive, the flag stays set until a later probe finishes while active.
                    if (_pendingReprobe && Active) { _pendingReprobe = false; ProbeAndLoad(); }
                });
            });
        }

        /// <summary>
        /// Descoberta por ondas. Sessão viva fora do AP confirma rápido; senão sondam em
        /// paralelo o último host, o gateway do AP e o mDNS. Não-AP da mesma unidade vence;
        /// um host via AP abre uma janela curta antes de virar o escolhido.
        /// </summary>
        private static async Task<string> FindPedal(string current, string saved, string ap, CancellationToken ct)
        {
            // First wave: re-probe the current host, and return at once if it answers outside the
            // AP.
            var session = current != null ? await PedalProbe.Probe(current, ct) : null;
            if (session != null && !session.ViaAp) return session.Host;
            // On cancellation, return the current host only if it answered through the AP.
            if (ct.IsCancellationRequested) return session?.Host;

            var candidates = new List<string>();
            // Candidates are the saved host and the AP gateway, skipping the current host and
            // duplicates (compared case-sensitively here).
            if (!string.IsNullOrEmpty(saved) && saved != current) candidates.Add(saved);
            if (!candidates.Contains(ap) && ap != current) candidates.Add(ap);
            // Lets the mDNS branch skip hosts that are already probed directly, ignoring case.
            var probed = new HashSet<string>(candidates, StringComparer.OrdinalIgnoreCase);
            if (current != null) probed.Add(current);

            // A linked source lets the wave cancel its losers without cancelling the caller's
            // token.
            var group = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                var tasks = new List<Task<PedalProbe.Reach>>();
                foreach (var c in candidates) tasks.Add(PedalProbe.Probe(c, group.Token));
                // Browses mDNS for up to 2.2 s, then probes each found host and the fixed .local
                // name one by one, returning the first reachable one.
                tasks.Add(Task.Run(async () =>
                {
                    var found = await MdnsDiscovery.Discover(TimeSpan.FromSeconds(2.2), group.Token);
                    foreach (var h in found.Concat(new[] { "http://galvilix.local" }))
                    {
                        if (group.IsCancellationRequested) return null;
                        if (probed.Contains(h)) continue;
                        var reach = await PedalProbe.Probe(h, group.Token);
                        if (reach != null) return reach;
                    }
                    return null;
                }, group.Token));

                // AP é fallback: janela curta esperando um host da mesma unidade fora do AP
                string apFallback = session?.Host;
                // If the current host answered through the AP, it is the fallback already and its
                // grace window starts now.
                Task grace = apFallback != null ? Task.Delay(1500, group.Token) : null;
                var pending = new List<Task>(tasks);
                // An open grace window keeps the loop waiting even after every probe has settled.
                while (pending.Count > 0 || grace != null)
                {
                    var all = new List<Task>(pending);
                    if (grace != null) all.Add(grace);
                    var done = await Task.WhenAny(all);
                    // The grace window ran out with no better host: keep the AP host and cancel
                    // the rest.
                    if (ReferenceEquals(done, grace)) { group.Cancel(); return apFallback; }
                    pending.Remove(done);
                    PedalProbe.Reach reach = null;
                    // Only probe tasks remain once the grace case returns, so the cast holds;
                    // faulted or cancelled probes become null.
                    try { reach = await (Task<PedalProbe.Reach>)done; } catch { }
                    if (reach == null) continue; // candidato morto
                    // A non-AP host ends the wave only when SameUnit matches the first-wave
                    // session; other non-AP hosts are ignored.
                    if (!reach.ViaAp && reach.SameUnit(session)) { group.Cancel(); return reach.Host; }
                    // Only the first AP answer opens a 1500 ms window. If it answers at 300 ms, it
                    // is chosen at about 1800 ms unless a same-unit non-AP host answers first.
                    if (reach.ViaAp && apFallback == null) { apFallback = reach.Host; grace = Task.Delay(1500, group.Token); }
                }
                // Reached once every probe has settled and no grace window is open.
                return apFallback;
            }
            finally { group.Dispose(); }
        }

        // --- roteamento do host → editor ---

        private void DeliverApiHost(string apiHost)
        {
            Log.Info($"deliverApiHost: {apiHost ?? "nil"} (atual: {_currentApiHost ?? "nil"}, editor: {_host.EditorLoaded})");
            // Before the editor loads, only the latest call is kept, including null.
            if (!_host.EditorLoaded)
            {
                _pendingApiHost = apiHost; _hasPendingApi = true;
                return;
            }
            // Re-delivering the current host runs no JavaScript, so the page is not reset.
            if (apiHost != null && apiHost != _currentApiHost)
            {
                _currentApiHost = apiHost;
                // The host is serialized as a JSON string literal, and the && guard makes the call
                // a no-op if the page has no hook.
                _host.RunJs($"window.GALVILIX_SET_API && window.GALVILIX_SET_API({JsonSerializer.Serialize(apiHost)})");
            }
            else if (apiHost == null)
            {
                // sem host: avisa o editor da queda
                _currentApiHost = null;
                // This runs on every null delivery, even when no host was set.
                _host.RunJs("window.GALVILIX_NETWORK_LOST && window.GALVILIX_NETWORK_LOST()");
            }
        }

        // --- rede: debounce + re-probe ---

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e) => OnNetworkChanged(sender, e);

        /// <summary>
        /// Builds the signature on the raising thread, then compares and stores it on the UI
        /// context.
        /// </summary>
        private void OnNetworkChanged(object sender, EventArgs e)
        {
            string sig;
            try
            {
                sig = string.Join("|", NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                                n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.Id + ":" + string.Join(",", n.GetIPProperties().UnicastAddresses
                        .Select(u => u.Address.ToString())))
                    .OrderBy(s => s));
            }
            catch { sig = DateTime.UtcNow.Ticks.ToString(); }
            Post(() =>
            {
                // The first call (from the constructor) only records the baseline and triggers no
                // re-probe.
                if (_lastNetSignature == null) { _lastNetSignature = sig; return; }
                if (_lastNetSignature == sig) return; // spam de evento sem mudança real
                _lastNetSignature = sig;
                ScheduleNetworkReprobe();
            });
        }

        private void ScheduleNetworkReprobe()
        {
            // debounce: grace pro SO assentar antes do re-probe
            ScheduleReprobe(TimeSpan.FromMilliseconds(800), bumpGeneration: true);
        }

        private void ScheduleReprobe(TimeSpan delay, bool bumpGeneration)
        {
            // Bumping the generation invalidates any probe still in flight.
            if (bumpGeneration) _networkGeneration++;
            // Replacing the pending delay collapses bursts within 800 ms into one probe, and a
            // network reprobe also replaces a pending 2.5 s retry.
            _reprobeCts?.Cancel();
            var cts = _reprobeCts = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                // A cancelled delay ends the task without probing.
                try { await Task.Delay(delay, cts.Token); } catch { return; }
                // Rechecked on the UI context because cancellation can land after the delay ends
                // but before this callback runs.
                Post(() => { if (!cts.IsCancellationRequested && Active) ProbeAndLoad(); });
            });
        }

        /// <summary>
        /// Each tick only asks for a probe, which ProbeAndLoad coalesces if one is still running.
        /// </summary>
        private void StartIdleProbe()
        {
            var cts = _idleCts = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    try { await Task.Delay(TimeSpan.FromSeconds(20), cts.Token); } catch { return; }
                    // While inactive the loop keeps ticking but skips the probe.
                    Post(() => { if (Active) ProbeAndLoad(); });
                }
            });
        }
    }
}
