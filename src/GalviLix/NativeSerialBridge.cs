/*
 * Implements the host side of a navigator.serial replacement for a page in a WebView. The page
 * posts {id, op, ...} messages, and Handle dispatches them. Each request is answered through
 * Reply, which runs a script that calls the page's reply callback with the same id. SerialPort
 * opening, writing and disposing run on background tasks, and their results come back through
 * Post, so _open and _closing change only on the captured UI context. A read loop per open port
 * forwards received bytes to the page as base64, and a WinForms timer polls the port list to raise
 * connect and disconnect events. Ports are found by joining the Windows USB registry tree, which
 * gives vendor and product ids, with the names SerialPort reports as present.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Threading; using System.Threading.Tasks;
using System.IO; using System.IO.Ports; using System.Text; using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalviLix;

/// <summary>
/// Ponte navigator.serial para o app nativo: polyfill injetado, mensagens serial no bridge com id,
/// SerialPort no .NET, resposta por msg.id, eventos navigator.serial.connect/disconnect por polling de
/// portas.
/// </summary>
public sealed class NativeSerialBridge : IDisposable
{
    /// <summary>
    /// Every reply, data chunk and device event reaches the page as a script string passed to
    /// RunJs.
    /// </summary>
    private readonly IEditorHost _host;
    /// <summary>
    /// Background tasks post back through this context. Without a current context, the base
    /// SynchronizationContext is used, and its Post queues work to the thread pool.
    /// </summary>
    private readonly SynchronizationContext _ui;
    /// <summary>
    /// A WinForms timer, so Tick runs on the message-pumping thread that created it, not on a pool
    /// thread.
    /// </summary>
    private readonly System.Windows.Forms.Timer _watch;
    /// <summary>
    /// Keyed by port id, compared case-insensitively, so "com3" and "COM3" are the same entry.
    /// </summary>
    private readonly Dictionary<string, OpenPort> _open = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the background close task per port id, and an open of the same port waits on it first.
    /// An entry is removed only if it still refers to the task that finished.
    /// </summary>
    private readonly Dictionary<string, Task> _closing = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Port ids seen at the last poll. The difference from the current list drives the connect and
    /// disconnect events.
    /// </summary>
    private HashSet<string> _known = new(StringComparer.OrdinalIgnoreCase);
    private int _closeAlls;   // sobe a cada CloseAll: um open que termina depois nao fica registrado

    public NativeSerialBridge(IEditorHost host)
    {
        _host = host;
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        // Seeded with the ports present now, so the first timer tick raises no connect events for
        // them.
        _known = new HashSet<string>(Enumerate().Select(p => p.Id), StringComparer.OrdinalIgnoreCase);
        // Polls every 1.5 seconds.
        _watch = new System.Windows.Forms.Timer { Interval = 1500 };
        _watch.Tick += (_, _) => PollDevices();
        _watch.Start();
    }

    public void Dispose()
    {
        // Stopping the timer first means no further poll runs once teardown starts. CloseAll then
        // bumps the counter, so an open still in flight closes itself when it lands.
        _watch.Stop();
        CloseAll();
    }

    /// <summary>Fecha as portas na navegacao de pagina (voltar pra galeria, etc).</summary>
    public void CloseAll()
    {
        _closeAlls++;
        // Takes a snapshot with ToList, because ClosePort removes entries from _open inside the
        // loop.
        foreach (var id in _open.Keys.ToList())
        {
            Log.Info($"serial: fechando {id} (navegacao)");
            ClosePort(id);
        }
    }

    /// <summary>
    /// Queues the action on the captured context without waiting. Background code uses it for every
    /// reply and every dictionary change.
    /// </summary>
    private void Post(Action a) => _ui.Post(_ => a(), null);

    /// <summary>Recebe do JS: { id, op, ... }. Responde com { id, ok, v|err }.</summary>
    public void Handle(JsonElement msg)
    {
        // A missing or null "port" becomes an empty string, which then fails the lookups in _open
        // or Enumerate.
        string PortArg() => msg.TryGetProperty("port", out var p) ? p.GetString() ?? "" : "";
        // A message without both an id and an op is dropped, since there is no id to answer.
        if (!msg.TryGetProperty("id", out var idEl) || !msg.TryGetProperty("op", out var opEl)) return;
        var id = idEl.GetInt32();
        var op = opEl.GetString();
        Log.Info($"serial: op={op} id={id}");

        switch (op)
        {
            case "list":
                // "list" answers with every attached port as {port, path, vid, pid} objects.
                Reply(id, true, Enumerate().Select(Dict).ToList());
                break;
            case "request":
            {
                // Each filter is a vendor/product pair where null means that field matches
                // anything.
                var filters = new List<(int? vid, int? pid)>();
                // A value that is not a JSON number counts as absent.
                if (msg.TryGetProperty("filters", out var fe) && fe.ValueKind == JsonValueKind.Array)
                    foreach (var f in fe.EnumerateArray())
                        filters.Add((f.TryGetProperty("usbVendorId", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null,
                                     f.TryGetProperty("usbProductId", out var pr) && pr.ValueKind == JsonValueKind.Number ? pr.GetInt32() : null));
                var all = Enumerate();
                // A port matches if any filter matches it. A filter matches when each id it sets
                // equals the port's id. Example: with [{usbVendorId:0x1234}], ports 1234:0001 and
                // 1234:0002 both match and 5678:0001 does not. An empty filter list keeps every
                // port.
                var match = filters.Count == 0 ? all : all.Where(p => filters.Any(f =>
                    (f.vid is not int v || p.Vid == v) && (f.pid is not int pd || p.Pid == pd))).ToList();
                // No match rejects with NotFoundError, as the page-side requestPort would.
                if (match.Count == 0)
                {
                    Reply(id, false, Err("NotFoundError", "Nenhuma porta encontrada. O pedal está ligado no USB?"));
                    break;
                }
                // A single match is returned without asking the user.
                if (match.Count == 1) { Reply(id, true, Dict(match[0])); break; }

                // ≥2 aparelhos compativeis: pergunta, como o seletor do Edge; no fechar/cancelar, erro.
                {
                    // ChoosePort shows a modal dialog, so Handle does not return until the user
                    // answers.
                    var chosen = ChoosePort(match);
                    if (chosen != null) Reply(id, true, Dict(chosen));
                    else Reply(id, false, Err("NotFoundError", "Nenhuma porta escolhida."));
                }
                break;
            }
            case "open":
                // baudRate defaults to 115200 when it is absent or not a number. The reply is sent
                // later, from the background open.
                OpenPortAsync(id, PortArg(), msg.TryGetProperty("baudRate", out var b) && b.ValueKind == JsonValueKind.Number ? b.GetInt32() : 115200);
                break;
            case "write":
            {
                // Data arrives as base64 because the JSON message carries text, not raw bytes.
                var b64 = msg.TryGetProperty("data", out var d) ? d.GetString() : null;
                // A missing data field rejects with TypeError and starts no write.
                if (b64 == null) { Reply(id, false, Err("TypeError", "dados inválidos")); break; }
                // WriteAsync sends the reply once the bytes are flushed.
                WriteAsync(id, PortArg(), Convert.FromBase64String(b64));
                break;
            }
            case "signals":
                // Convenção do navigator.serial: parâmetro AUSENTE = "deixa como está".
                SetSignals(id, PortArg(),
                    msg.TryGetProperty("dtr", out var sd) && sd.ValueKind is JsonValueKind.True or JsonValueKind.False ? sd.GetBoolean() : null,
                    msg.TryGetProperty("rts", out var sr) && sr.ValueKind is JsonValueKind.True or JsonValueKind.False ? sr.GetBoolean() : null);
                break;
            case "close":
                // Close answers success even for a port that is not open, since ClosePort ignores
                // unknown ids. Disposal continues in the background after this reply.
                ClosePort(PortArg());
                Reply(id, true, true);
                break;
            default:
                // An unknown op rejects with TypeError.
                Reply(id, false, Err("TypeError", "op desconhecida"));
                break;
        }
    }

    /// <summary>
    /// Order matters here: drop any existing mapping, resolve the path, capture the pending close
    /// and the CloseAll counter on this thread, then open off-thread and post the result back.
    /// </summary>
    private void OpenPortAsync(int id, string portId, int baud)
    {
        // Reabrir a MESMA porta com a anterior ainda mapeada: fecha a antiga antes.
        if (_open.ContainsKey(portId))
        {
            Log.Info($"serial: {portId} ja estava aberta - reabrindo");
            // ClosePort registers the old port's close task in _closing, so the lookup a few lines
            // below picks it up.
            ClosePort(portId);
        }
        // The path is resolved from the live list, so a port unplugged since the page listed it
        // fails here with NetworkError.
        var info = Enumerate().FirstOrDefault(p => p.Id.Equals(portId, StringComparison.OrdinalIgnoreCase));
        if (info == null) { Reply(id, false, Err("NetworkError", "porta não encontrada")); return; }
        // Read on this thread, because the background task must not touch _closing.
        _closing.TryGetValue(portId, out var pendingClose);
        // Compared with _closeAlls when the result posts back. Any CloseAll in between makes the
        // two differ.
        int closeAlls = _closeAlls;
        // Antes de abrir, espera o fechamento pendente da mesma porta (teto 2 s).
        _ = Task.Run(async () =>
        {
            // Waits for the previous close of this port, but at most 2 seconds. After that the
            // open is attempted whether or not the close has finished.
            if (pendingClose != null)
                try { await Task.WhenAny(pendingClose, Task.Delay(2000)); } catch { }
            SerialPort sp;
            try
            {
                // Uses 8N1 with no flow control. A ReadTimeout of -1 makes reads wait until data
                // arrives, and writes give up after 3 seconds.
                sp = new SerialPort(info.Path, baud, Parity.None, 8, StopBits.One)
                {
                    Handshake = Handshake.None,
                    ReadTimeout = -1,
                    WriteTimeout = 3000,
                    ReadBufferSize = 65536,
                    WriteBufferSize = 65536,
                    DtrEnable = true,   // como Edge/Chrome: assertar DTR+RTS ao abrir
                    RtsEnable = true,
                };
                sp.Open();
                // Discards whatever the driver buffered before this open, so the page only sees
                // bytes that arrive after it.
                sp.DiscardInBuffer();
                sp.DiscardOutBuffer();
            }
            catch (Exception ex)
            {
                // The OS message is passed to the page as a NetworkError. Nothing is added to
                // _open.
                Post(() => Reply(id, false, Err("NetworkError", $"não abriu {info.Path}: {ex.Message}")));
                return;
            }
            var op = new OpenPort { Info = info, Port = sp };
            // _open is only changed on the UI thread, through Post or directly from Handle. So the
            // background task hands the new port back instead of writing the dictionary itself.
            // A CloseAll (navigation, exit) since the open began closes it again, with no reply.
            Post(() => { _open[portId] = op; if (closeAlls == _closeAlls) Reply(id, true, true); else ClosePort(portId); });
            // The read loop starts even when the posted callback will close the port again. In
            // that case ClosePort's cancellation ends the loop.
            _ = ReadLoop(op);
        });
    }

    /// <summary>
    /// Pumps bytes from the port stream to the page until the port's token is cancelled. A read
    /// error without cancellation is treated as the device disappearing.
    /// </summary>
    private async Task ReadLoop(OpenPort op)
    {
        // Reads up to 16 KB at a time, and each read becomes one data callback in the page.
        var buf = new byte[16384];
        var stream = op.Port.BaseStream;
        try
        {
            while (!op.Cts.IsCancellationRequested)
            {
                int n;
                // Cancellation from ClosePort ends the loop here without any disconnect event.
                try { n = await stream.ReadAsync(buf.AsMemory(0, buf.Length), op.Cts.Token); }
                catch (OperationCanceledException) { return; }
                // A zero-byte read is not treated as end of stream. The loop waits 5 ms and reads
                // again.
                if (n <= 0) { await Task.Delay(5, op.Cts.Token); continue; }

                // Encodes only the n bytes read, so the buffer can be reused by the next read
                // immediately.
                var b64 = System.Convert.ToBase64String(buf, 0, n);
                var portId = op.Info.Id;
                // Both strings are JSON-serialized, so they land in the script as quoted literals.
                // The guard skips the call when the page has no data handler installed.
                Post(() => _host.RunJs($"window.__galvilixSerialData && window.__galvilixSerialData({JsonSerializer.Serialize(portId)}, {JsonSerializer.Serialize(b64)})"));
            }
        }
        catch (Exception e)
        {
            // A close requested by the page cancels the token first, so only failures nobody asked
            // for are reported as DeviceGone.
            if (!op.Cts.IsCancellationRequested)
                Post(() => DeviceGone(op.Info.Id));
        }
    }

    /// <summary>write em background, com flush a cada write.</summary>
    private void WriteAsync(int id, string portId, byte[] data)
    {
        // The task captures this OpenPort, so later changes to _open do not change which port it
        // writes to.
        if (!_open.TryGetValue(portId, out var op)) { Reply(id, false, Err("InvalidStateError", "porta fechada")); return; }

        // Ordering between writes comes from the page: its WritableStream waits for each write's
        // promise, which is this reply, before sending the next chunk.
        Task.Run(() =>
        {
            try
            {
                // A timeout or I/O error surfaces as an exception and is sent back as a
                // NetworkError.
                op.Port.BaseStream.Write(data, 0, data.Length);
                op.Port.BaseStream.Flush();
                Post(() => Reply(id, true, true));
            }
            catch (Exception e)
            {
                Post(() => Reply(id, false, Err("NetworkError", $"write: {e.Message}")));
            }
        });
    }

    private void SetSignals(int id, string portId, bool? dtr, bool? rts)
    {
        // Runs synchronously on the calling thread. A null flag leaves that line unchanged, and an
        // unopened port rejects with InvalidStateError.
        if (!_open.TryGetValue(portId, out var op)) { Reply(id, false, Err("InvalidStateError", "porta fechada")); return; }
        try
        {
            if (dtr.HasValue) op.Port.DtrEnable = dtr.Value;
            if (rts.HasValue) op.Port.RtsEnable = rts.Value;
            Reply(id, true, true);
        }
        catch (Exception e) { Reply(id, false, Err("NetworkError", $"setSignals: {e.Message}")); }
    }

    private void ClosePort(string portId)
    {
        // Removes the port from _open at once. A second close of the same id finds nothing and
        // returns.
        if (!_open.Remove(portId, out var op)) return;
        // Cancels before closing, so when ReadLoop's pending read fails, the token is already set
        // and no disconnect is reported.
        op.Cts.Cancel();
        var sp = op.Port;
        // Close/Dispose do SerialPort pode levar segundos: roda em background, com o fechamento
        // em andamento REGISTRADO (_closing) para o proximo open da MESMA porta esperar por ele.
        var t = Task.Run(() =>
        {
            // Drops DTR before closing. Each step has its own try, so one failing step does not
            // skip the others.
            try { sp.DtrEnable = false; } catch { }
            try { sp.Close(); } catch { }
            try { sp.Dispose(); } catch { }
        });
        // Overwrites any older entry, so a later open waits for the newest close.
        _closing[portId] = t;
        // Cleanup runs on the UI context. The reference check stops this older task's completion
        // from removing a newer close that another ClosePort registered for the same id.
        _ = t.ContinueWith(_ => Post(() => { if (_closing.TryGetValue(portId, out var cur) && cur == t) _closing.Remove(portId); }));
    }

    private void DeviceGone(string portId)
    {
        // ReadLoop and PollDevices can both report the same port. The first call closes it and
        // removes it from _open, so the second returns here.
        if (!_open.ContainsKey(portId)) return;
        ClosePort(portId);
        // The event is sent here, so the next poll must not report the same port gone again.
        _known.Remove(portId);
        // The page's handler marks the port disconnected and errors its readable stream.
        _host.RunJs($"window.__galvilixSerialEvent && window.__galvilixSerialEvent('disconnect', {JsonSerializer.Serialize(portId)})");
    }

    // --- polling de aparelhos (connect/disconnect) -------------------------------------------
    private void PollDevices()
    {
        HashSet<string> now;
        // If enumeration fails, this tick is skipped and the old known set is kept.
        try { now = new HashSet<string>(Enumerate().Select(p => p.Id), StringComparer.OrdinalIgnoreCase); }
        catch { return; }
        // ToList is needed because DeviceGone removes from _known while this lazily evaluated
        // difference is being walked. Example: known {COM3, COM5} and now {COM5, COM7} give a
        // disconnect for COM3 and a connect for COM7.
        foreach (var gone in _known.Except(now).ToList())
        {
            if (_open.ContainsKey(gone)) DeviceGone(gone);
            else _host.RunJs($"window.__galvilixSerialEvent && window.__galvilixSerialEvent('disconnect', {JsonSerializer.Serialize(gone)})");
        }
        foreach (var appeared in now.Except(_known))
            _host.RunJs($"window.__galvilixSerialEvent && window.__galvilixSerialEvent('connect', {JsonSerializer.Serialize(appeared)})");
        // Replaced wholesale, so the next tick compares against exactly this list.
        _known = now;
    }

    /// <summary>Modal para escolher o aparelho quando ha mais de um compativel - equivalente ao
    /// seletor de porta do WebSerial. Devolve null se o usuario cancelar/fechar.</summary>
    private static PortInfo? ChoosePort(List<PortInfo> ports)
    {
        // Builds a fixed-size modal in code. The using disposes it after ShowDialog returns.
        using var dlg = new System.Windows.Forms.Form
        {
            Text = "Escolha a porta do pedal", Width = 420, Height = 160,
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
            MaximizeBox = false, MinimizeBox = false,
        };
        var label = new System.Windows.Forms.Label
        { Text = "Mais de um aparelho compatível está conectado:", Left = 12, Top = 12, Width = 380 };
        var combo = new System.Windows.Forms.ComboBox { Left = 12, Top = 40, Width = 380, DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
        // Items are added in the same order as ports, so SelectedIndex indexes ports directly.
        foreach (var p in ports) combo.Items.Add($"{p.Path}  ({p.Vid:X4}:{p.Pid:X4})");
        // The first entry is preselected, so pressing Connect always yields a port.
        combo.SelectedIndex = 0;
        var ok = new System.Windows.Forms.Button { Text = "Conectar", Left = 216, Top = 80, Width = 85, DialogResult = System.Windows.Forms.DialogResult.OK };
        var cancel = new System.Windows.Forms.Button { Text = "Cancelar", Left = 307, Top = 80, Width = 85, DialogResult = System.Windows.Forms.DialogResult.Cancel };
        dlg.Controls.AddRange([label, combo, ok, cancel]);
        // Enter clicks Connect and Esc clicks Cancel. Closing the window also returns a non-OK
        // result, which yields null.
        dlg.AcceptButton = ok; dlg.CancelButton = cancel;
        return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ? ports[combo.SelectedIndex] : null;
    }

    // --- enumeracao de portas seriais (.NET) + VID/PID (registro do Windows) -----------------
    public sealed record PortInfo(string Id, string Path, int Vid, int Pid);

    /// <summary>Portas seriais que existem AGORA, com o VID/PID do dispositivo USB. Unimos o registro
    /// do Windows (leitura rapida, lista todas as COM conhecidas e seus VID/PID) com
    /// SerialPort.GetPortNames() pra so devolver o que esta de fato ligado.
    /// </summary>
    public static List<PortInfo> Enumerate()
    {
        // Port names present now. Registry entries for devices that are not attached are filtered
        // against this set.
        var attached = new HashSet<string>(SerialPort.GetPortNames(), StringComparer.OrdinalIgnoreCase);
        var result = new List<PortInfo>();
        try
        {
            // Each subkey names a USB device by its ids. A null key means no USB tree, which gives
            // an empty list.
            using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
            if (root == null) return result;
            foreach (var devKeyName in root.GetSubKeyNames())
            {
                // "VID_1A86&PID_7523&MI_00"
                var vidIdx = devKeyName.IndexOf("VID_", StringComparison.OrdinalIgnoreCase);
                var pidIdx = devKeyName.IndexOf("PID_", StringComparison.OrdinalIgnoreCase);
                if (vidIdx < 0 || pidIdx < 0) continue;
                // Parses the four hex digits after "VID_". A name where they are not hex is
                // skipped.
                if (!int.TryParse(devKeyName.AsSpan(vidIdx + 4, 4), System.Globalization.NumberStyles.HexNumber, null, out var vid)) continue;
                if (!int.TryParse(devKeyName.AsSpan(pidIdx + 4, 4), System.Globalization.NumberStyles.HexNumber, null, out var pid)) continue;

                using var devKey = root.OpenSubKey(devKeyName);
                if (devKey == null) continue;
                // Each instance subkey can carry, under Device Parameters, the COM name assigned
                // to that instance.
                foreach (var instName in devKey.GetSubKeyNames())
                {
                    string? com;
                    using (var param = devKey.OpenSubKey($@"{instName}\Device Parameters"))
                        com = param?.GetValue("PortName") as string;
                    // Skips instances that have no port name or whose port is not attached now.
                    if (string.IsNullOrEmpty(com) || !attached.Contains(com)) continue;
                    // The same COM name can appear under several instances, and only the first one
                    // found is kept.
                    if (result.Any(r => r.Id.Equals(com, StringComparison.OrdinalIgnoreCase))) continue;
                    // Id and Path are both the COM name.
                    result.Add(new PortInfo(com, com, vid, pid));
                }
            }
        }
        catch { /* registro indisponivel: devolve o que ja foi achado */ }
        // Sorted by id as strings, so "COM10" comes before "COM3".
        return result.OrderBy(r => r.Id).ToList();
    }

    /// <summary>
    /// This is the shape the page reads. Its getInfo maps vid and pid to usbVendorId and
    /// usbProductId.
    /// </summary>
    private static object Dict(PortInfo p) => new { port = p.Id, path = p.Path, vid = p.Vid, pid = p.Pid };
    /// <summary>
    /// The name becomes the name of the DOMException the page rejects with.
    /// </summary>
    private static object Err(string name, string message) => new { name, message };

    /// <summary>
    /// The page resolves or rejects the pending promise for this id and ignores ids it no longer
    /// holds.
    /// </summary>
    private void Reply(int id, bool ok, object value)
    {
        // JSON output is a valid JavaScript expression, so it is embedded directly as the call's
        // argument.
        var payload = JsonSerializer.Serialize(value);
        _host.RunJs($"window.__galvilixSerialReply && window.__galvilixSerialReply({id}, {(ok ? "true" : "false")}, {payload})");
    }

    /// <summary>
    /// State for one open port, shared by ReadLoop, WriteAsync, SetSignals and ClosePort.
    /// </summary>
    private sealed class OpenPort
    {
        public required PortInfo Info;
        public required SerialPort Port;
        /// <summary>
        /// One token per open. ClosePort cancels it, which is how ReadLoop tells a requested close
        /// from a device failure.
        /// </summary>
        public CancellationTokenSource Cts = new();
    }

    // --- polyfill JS injetado como initialization script (roda antes de qualquer script da pagina) ---
    public const string PolyfillJs = @"
(function () {
  // Instala SEMPRE, por cima do navigator.serial nativo. O WebView2 156 (nov/2026)
  // passou a expor um Serial proprio em contexto seguro (http://localhost), mas
  // sem o seletor de porta do Edge: getPorts() vem vazio e requestPort() falha
  // na hora com NotFoundError. O antigo `if (navigator.serial) return;` deixava
  // a ponte de fora e o cabo USB parava de funcionar no app em silencio.
  if (window.__galvilixSerialReply) return;   // ja instalada neste documento
  var seq = 0, pending = {}, ports = {};
  function call(op, args) {
    return new Promise(function (resolve, reject) {
      var id = ++seq; pending[id] = { resolve: resolve, reject: reject };
      var msg = Object.assign({ kind: 'serial', id: id, op: op }, args || {});
      try { window.chrome.webview.postMessage(msg); }
      catch (e) { delete pending[id]; reject(e); }
    });
  }
  function toErr(v) {
    var name = (v && v.name) || 'NetworkError', msg = (v && v.message) || String(v);
    try { return new DOMException(msg, name); } catch (e) { var er = new Error(msg); er.name = name; return er; }
  }
  window.__galvilixSerialReply = function (id, ok, value) {
    var p = pending[id]; if (!p) return; delete pending[id];
    ok ? p.resolve(value) : p.reject(toErr(value));
  };
  function b64ToBytes(b64) {
    var bin = atob(b64), out = new Uint8Array(bin.length);
    for (var i = 0; i < bin.length; i++) out[i] = bin.charCodeAt(i);
    return out;
  }
  function bytesToB64(u8) {
    var s = '', CH = 0x8000;
    for (var i = 0; i < u8.length; i += CH) s += String.fromCharCode.apply(null, u8.subarray(i, i + CH));
    return btoa(s);
  }
  // Dado que chega sem stream de leitura ativo (entre um cancel() e o proximo
  // port.readable) fica guardado em _rq e vai pro stream novo. Teto de 1 MB.
  // Mesma correcao do WebContainer.swift (app macOS) — manter as duas iguais.
  var RQ_MAX = 1048576;
  window.__galvilixSerialData = function (portId, b64) {
    var port = ports[portId];
    if (!port || !port._open) return;
    var bytes = b64ToBytes(b64);
    if (port._rc) { try { port._rc.enqueue(bytes); return; } catch (e) { port._rc = null; port._rdead = true; } }
    port._rq.push(bytes); port._rqn += bytes.length;
    while (port._rqn > RQ_MAX && port._rq.length > 1) port._rqn -= port._rq.shift().length;
  };
  function NativeSerialPort(info) {
    this._id = info.port; this._info = info; this._open = false;
    this._readable = null; this._writable = null; this._rc = null;
    this._rdead = false; this._rq = []; this._rqn = 0;
    this.connected = true; this._et = new EventTarget();
  }
  // Web Serial: com a porta ABERTA, um readable cancelado e trocado por um NOVO
  // no proximo acesso a port.readable. A gravacao do USB HOST pela controladora
  // depende disso (usbHandoff cancela o leitor do editor e o esptool pega
  // port.readable.getReader() de novo); antes vinha o MESMO stream morto.
  NativeSerialPort.prototype._makeReadable = function () {
    var self = this;
    self._rdead = false;
    self._readable = new ReadableStream({
      start: function (c) {
        self._rc = c;
        var q = self._rq; self._rq = []; self._rqn = 0;
        for (var i = 0; i < q.length; i++) { try { c.enqueue(q[i]); } catch (e) {} }
      },
      cancel: function () { self._rc = null; self._rdead = true; }
    });
  };
  NativeSerialPort.prototype.getInfo = function () {
    return { usbVendorId: this._info.vid, usbProductId: this._info.pid };
  };
  NativeSerialPort.prototype.addEventListener = function (t, f, o) { this._et.addEventListener(t, f, o); };
  NativeSerialPort.prototype.removeEventListener = function (t, f, o) { this._et.removeEventListener(t, f, o); };
  NativeSerialPort.prototype.dispatchEvent = function (e) { return this._et.dispatchEvent(e); };
  Object.defineProperty(NativeSerialPort.prototype, 'readable', { get: function () {
    if (this._open && (!this._readable || this._rdead)) this._makeReadable();
    return this._readable;
  } });
  Object.defineProperty(NativeSerialPort.prototype, 'writable', { get: function () { return this._writable; } });
  NativeSerialPort.prototype.open = function (opts) {
    var self = this;
    if (self._open) return Promise.reject(toErr({ name: 'InvalidStateError', message: 'porta ja aberta' }));
    return call('open', { port: self._id, baudRate: (opts && opts.baudRate) || 115200 }).then(function () {
      self._open = true;
      self._rq = []; self._rqn = 0;
      self._makeReadable();
      self._writable = new WritableStream({
        write: function (chunk) {
          var u8 = chunk instanceof Uint8Array ? chunk : new Uint8Array(chunk.buffer || chunk);
          return call('write', { port: self._id, data: bytesToB64(u8) });
        }
      });
    });
  };
  NativeSerialPort.prototype._teardown = function (errored) {
    var rc = this._rc; this._rc = null;
    if (rc) { try { errored ? rc.error(toErr({ name: 'NetworkError', message: 'porta desconectada' })) : rc.close(); } catch (e) {} }
    this._readable = null; this._writable = null; this._open = false;
    this._rdead = false; this._rq = []; this._rqn = 0;
  };
  NativeSerialPort.prototype.close = function () {
    var self = this;
    if (!self._open) return Promise.resolve();
    self._teardown(false);
    return call('close', { port: self._id }).catch(function () {});
  };
  NativeSerialPort.prototype.setSignals = function (s) {
    return call('signals', { port: this._id, dtr: s && s.dataTerminalReady, rts: s && s.requestToSend }).then(function () {});
  };
  NativeSerialPort.prototype.getSignals = function () {
    return Promise.resolve({ dataCarrierDetect: false, clearToSend: false, ringIndicator: false, dataSetReady: false });
  };
  NativeSerialPort.prototype.forget = function () { return Promise.resolve(); };
  function portFor(info) {
    var p = ports[info.port];
    if (!p) { p = new NativeSerialPort(info); ports[info.port] = p; }
    p._info = info; p.connected = true;
    return p;
  }
  var serial = new EventTarget();
  serial.getPorts = function () {
    return call('list').then(function (list) {
      var present = {};
      (list || []).forEach(function (i) { present[i.port] = 1; });
      Object.keys(ports).forEach(function (k) { if (!present[k]) ports[k].connected = false; });
      return (list || []).map(portFor);
    });
  };
  serial.requestPort = function (opts) {
    return call('request', { filters: (opts && opts.filters) || [] }).then(portFor);
  };
  window.__galvilixSerialEvent = function (type, portId) {
    var p = ports[portId];
    if (type === 'disconnect') { if (p) { p.connected = false; p._teardown(true); } }
    var ev = new Event(type);
    if (p) { try { Object.defineProperty(ev, 'target', { value: p }); } catch (e) {} p.dispatchEvent(new Event(type)); }
    serial.dispatchEvent(ev);
  };
  Object.defineProperty(navigator, 'serial', { value: serial, configurable: true });
})();";
}
