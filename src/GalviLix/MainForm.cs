/*
 * Hosts the web editor served by LocalWebServer inside a WebView2 control and connects it to
 * native code. InitWebView creates the WebView2 environment, injects two scripts into every
 * document, attaches navigation, crash and download handlers, then builds the AppController and
 * NativeSerialBridge and navigates to the local index.html. The page talks back through
 * postMessage; OnWebMessage accepts messages only from the local origin and routes them by kind to
 * Wi-Fi handling, SaveDownload or the serial bridge, while RunJs sends script the other way. The
 * _editorLoading and _editorLoaded flags let ReloadEditor, the navigation handlers and the crash
 * handler agree on whether a load is running or done.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace GalviLix;

/// Janela principal: WebView2 hospedando o editor servido pelo servidor local.
public sealed partial class MainForm : Form, IEditorHost
{
    /// <summary>
    /// The one browser control, docked to fill the form; its CoreWebView2 stays null until
    /// InitWebView finishes, which is why RunJs and ReloadEditor check it first.
    /// </summary>
    private readonly WebView2 _web = new WebView2();
    private readonly Settings _settings = new Settings();
    private readonly LocalWebServer _server;
    /// <summary>
    /// Both the controller and the serial bridge are created at the end of InitWebView, so every
    /// earlier use goes through ?. and does nothing.
    /// </summary>
    private AppController? _controller;
    private NativeSerialBridge? _serial;
    /// <summary>
    /// True only after a successful navigation to the trusted local origin; cleared by
    /// ReloadEditor, a failed navigation and either process crash.
    /// </summary>
    private bool _editorLoaded;

    /// O editor chegou (página GalviLix carregada).
    public bool EditorLoaded => _editorLoaded;
    /// <summary>
    /// Set by ReloadEditor and cleared when a navigation succeeds or fails; while it is set,
    /// further ReloadEditor calls are ignored, so editor loads never overlap.
    /// </summary>
    private bool _editorLoading;

    /// <summary>
    /// The constructor only lays out the form; WebView2 setup is asynchronous and waits for the
    /// Load event.
    /// </summary>
    public MainForm(LocalWebServer server)
    {
        _server = server;
        Text = "GalviLix Editor";
        // A missing or unreadable app.ico leaves the default window icon in place.
        try { Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "app.ico")); } catch { }
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(720, 480);
        ClientSize = new Size(1280, 800);
        BackColor = Color.FromArgb(13, 18, 28);

        _web.Dock = DockStyle.Fill;
        // Giving the view the form's dark color means that color shows until the page paints.
        _web.DefaultBackgroundColor = BackColor;
        Controls.Add(_web);

        Load += async (_, __) => await InitWebView();
        // Focus changes are forwarded to the controller, and are ignored until InitWebView has
        // created it.
        Activated += (_, __) => _controller?.BecameActive();
        Deactivate += (_, __) => _controller?.BecameInactive();
        // On close the serial bridge is disposed before the controller.
        FormClosed += (_, __) =>
        {
            _serial?.Dispose();
            _controller?.Dispose();
        };
    }


    /// <summary>
    /// Fire-and-forget: the task from ExecuteScriptAsync is dropped, so results and later errors
    /// are not seen; before WebView2 is ready the call does nothing.
    /// </summary>
    public void RunJs(string script)
    {
        if (_web.CoreWebView2 == null) return;
        try { _ = _web.CoreWebView2.ExecuteScriptAsync(script); } catch { }
    }

    /// Expõe ao editor web as ações extras (Wi-Fi e download).
    private const string BootstrapJs = """
(function () {
  window.__GALVILIX_WINDOWS_APP = true;
  function post(obj) {
    try { window.chrome.webview.postMessage(obj); return true; } catch (e) { return false; }
  }
  window.GALVILIXWifi = {
    connectAP: function () { post({ kind: 'wifi', action: 'connect' }); },
    openSettings: function () { post({ kind: 'wifi', action: 'settings' }); }
  };
  var chunks = [], pendingName = null;
  window.GALVILIXDownloader = {
    saveText: function (fileName, content) {
      return post({ kind: 'download', name: String(fileName), content: String(content) });
    },
    begin: function (fileName) { chunks = []; pendingName = String(fileName); },
    append: function (chunk) { chunks.push(String(chunk)); },
    end: function () {
      var name = pendingName, content = chunks.join('');
      chunks = []; pendingName = null;
      return name ? post({ kind: 'download', name: name, content: content }) : false;
    }
  };
})();
""";

    private async Task InitWebView()
    {
        // Creating the environment and initializing the control share one try; any failure in
        // either is treated as a missing runtime, so the error is shown and the form closes
        // without setting anything else up.
        try
        {
            // Pasta de dados do WebView2 em LocalAppData.
            string dataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalviLix", "WebView2");
            // A null browser folder selects the installed WebView2 runtime, and user data such as
            // storage goes under LocalAppData\GalviLix\WebView2.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, dataPath);
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                "O componente WebView2 (motor do Edge) não está instalado.\n\n" +
                "Baixe o instalador em https://go.microsoft.com/fwlink/p/?LinkId=2124703 e abra o " +
                "GalviLix Editor de novo.\n\n" + ex.Message,
                "GalviLix Editor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }

        CoreWebView2 core = _web.CoreWebView2;
        // Dropping files onto the view is refused, and the default context menu, status bar,
        // password saving and autofill are turned off; zoom and DevTools stay on.
        _web.AllowExternalDrop = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDevToolsEnabled = true;   // F12 abre o inspetor

        core.Settings.IsZoomControlEnabled = true;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;

        // BootstrapJs sets window.__GALVILIX_WINDOWS_APP and exposes GALVILIXWifi and
        // GALVILIXDownloader; large text can be sent as begin/append/end, joined in the page and
        // posted as one download message, and end without a begin returns false. Both scripts run
        // in every new document before the page's own scripts, in this order.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(BootstrapJs);
        await core.AddScriptToExecuteOnDocumentCreatedAsync(SerialPolyfillJs);
        // Messages posted by either injected script, or by the page, all arrive at OnWebMessage.
        core.WebMessageReceived += OnWebMessage;

        // Só navega dentro do editor local; links externos vão para o navegador padrão.
        core.NavigationStarting += (_, e) =>
        {
            // Anything not served by the local server on its port is blocked in the view. Only
            // http and https go to the shell; file: and other protocols are only cancelled, so a
            // local path or program cannot be opened by its default handler.
            if (!IsTrustedLocal(e.Uri))
            {
                // Cancelling keeps the view on the editor: an https link is opened in the default
                // browser, while a file: address is only dropped.
                e.Cancel = true;
                if (IsWebLink(e.Uri))
                {
                    try { Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true }); }
                    catch { }
                }
                return;
            }
            // For a trusted navigation, including a reload of the editor, every native serial port
            // is closed first, because the new document's polyfill starts with an empty port table
            // and cannot reach ports the old page had opened.
            _serial?.CloseAll();
        };

        // "window.open"/_blank vai para o navegador padrão (só http/https; o resto é ignorado).
        core.NewWindowRequested += (_, e) =>
        {
            // Handled is set in every case, so WebView2 never opens a popup window of its own.
            e.Handled = true;
            if (IsWebLink(e.Uri))
                try { Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true }); } catch { }
        };
        core.NavigationCompleted += (_, e) =>
        {
            // The view's current address decides whether the editor itself is what loaded.
            string uri = core.Source;
            if (e.IsSuccess && IsTrustedLocal(uri))
            {
                // Success on the local origin marks the editor ready and clears the loading guard
                // before the controller is told.
                _editorLoaded = true;
                _editorLoading = false;
                _controller?.EditorDidFinishLoading();
                return;
            }

            // Navegação cancelada não é falha: não recarrega o editor.
            if (!e.IsSuccess && e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
            {
                Log.Info($"navegacao cancelada (ignorada): {uri}");
                return;
            }

            // On any other failure both flags are cleared so the delayed ReloadEditor is not
            // stopped by its own guard; the retry goes through BeginInvoke because the Task.Delay
            // continuation may run off the UI thread.
            if (!e.IsSuccess)
            {
                _editorLoaded = false;
                _editorLoading = false;
                Log.Info($"navegacao falhou: {e.WebErrorStatus} {uri}");
                // Tenta carregar o editor de novo depois de um instante.
                _ = Task.Delay(1500).ContinueWith(_ => BeginInvoke(new Action(ReloadEditor)));
            }
        };

        // Se o motor do WebView2 cair, recarrega ou fecha com aviso.
        core.ProcessFailed += (_, e) =>
        {
            Log.Info($"processo do WebView2 caiu: {e.ProcessFailedKind}");
            // Only browser-process and render-process exits are acted on; other failure kinds are
            // just logged.
            switch (e.ProcessFailedKind)
            {
                // Once the browser process exits the control cannot be used again, so the user is
                // told and the form closes; the dialog and Close are queued with BeginInvoke and
                // run after the handler returns.
                case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                    _editorLoaded = false;
                    BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show(this, "O motor do editor (WebView2) parou. Abra o GalviLix Editor de novo.",
                            "GalviLix Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        Close();
                    }));
                    break;
                // A renderer exit loses only the page, so the editor is navigated again.
                case CoreWebView2ProcessFailedKind.RenderProcessExited:
                    _editorLoaded = false;
                    BeginInvoke(new Action(ReloadEditor));
                    break;
            }
        };

        core.DownloadStarting += (_, e) =>
        {
            // Salva sempre em Downloads do usuário, sem abrir diálogo de pasta.
            string downloads = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Only the file name WebView2 proposed is kept; the folder is always the profile's
            // Downloads, so no folder prompt is needed.
            e.ResultFilePath = Path.Combine(downloads, "Downloads", Path.GetFileName(e.ResultFilePath));
            // Handled = false leaves the transfer itself to WebView2, using the path set above.
            e.Handled = false;
        };

        // The controller and serial bridge are built after every handler is attached and just
        // before the first navigation, so the handlers' ?. calls reach them once the editor starts
        // loading.
        _controller = new AppController(this, _settings);
        _serial = new NativeSerialBridge(this);
        ReloadEditor();
    }

    private void ReloadEditor()
    {
        if (_editorLoading || _web.CoreWebView2 == null) return;
        _editorLoading = true;
        _editorLoaded = false;
        _web.CoreWebView2.Navigate(new Uri(_server.BaseUrl, "index.html").ToString());
    }

    // Only web addresses may be handed to the default browser.
    private static bool IsWebLink(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    // Only the page served by the local server is trusted.
    private bool IsTrustedLocal(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) return false;
        return uri.Scheme == "http" &&
               uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) &&
               uri.Port == _server.Port;
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // A message from any page other than the local editor is dropped before it is parsed.
        if (!IsTrustedLocal(e.Source)) return;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(e.WebMessageAsJson);
            JsonElement root = doc.RootElement;
            // Only JSON objects are handled; a plain posted string is ignored.
            if (root.ValueKind != JsonValueKind.Object) return;
            // A missing kind, action, name or content property makes GetProperty throw, which ends
            // in the catch below and is only logged; an unknown kind falls through and does
            // nothing.
            switch (root.GetProperty("kind").GetString())
            {
                case "wifi": _controller?.HandleWifiAction(root.GetProperty("action").GetString() ?? ""); break;
                case "download":
                    // A JSON null name or content falls back to galvilix.json or an empty text.
                    SaveDownload(root.GetProperty("name").GetString() ?? "galvilix.json",
                                 root.GetProperty("content").GetString() ?? "");
                    break;
                // The serial bridge gets the whole message, including the id the polyfill waits
                // on.
                case "serial": _serial?.Handle(root); break;
            }
        }
        catch (Exception ex) { Log.Info("mensagem invalida do editor: " + ex.Message); }
    }

    private void SaveDownload(string name, string content)
    {
        try
        {
            // Keep only the file's name: a backup called "../../x" must not escape the Downloads folder.
            string leaf = Path.GetFileName(name);
            // Each character Windows forbids in file names becomes '_', so notes?.json becomes
            // notes_.json; a result that is empty or only whitespace falls back to
            // galvilix-backup.json.
            string safe = new string(leaf.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            if (string.IsNullOrWhiteSpace(safe)) safe = "galvilix-backup.json";

            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(downloads);

            string path = Path.Combine(downloads, safe);
            string baseName = Path.GetFileNameWithoutExtension(safe), ext = Path.GetExtension(safe);
            // Existing files are never overwritten: if backup.json exists the loop tries
            // backup-2.json, then backup-3.json, and so on until a name is free.
            for (int n = 2; File.Exists(path); n++) { path = Path.Combine(downloads, $"{baseName}-{n}{ext}"); }

            File.WriteAllText(path, content);
            // The page learns the final name through a galvilix-download-done event; serializing
            // the name as JSON gives a valid quoted JS string even if the name contains quotes.
            RunJs("window.dispatchEvent(new CustomEvent('galvilix-download-done',{detail:" +
                  JsonSerializer.Serialize(Path.GetFileName(path)) + "}))");
        }
        catch (Exception ex)
        {
            // On failure the user sees a warning and the page gets no done event.
            MessageBox.Show(this, "Não consegui salvar o arquivo em Downloads:\n" + ex.Message,
                "GalviLix Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}

partial class MainForm
{
    /// <summary>
    /// Replaces navigator.serial with a bridge: each call posts {kind:'serial', id, op} to the host
    /// and waits on a promise that __galvilixSerialReply(id, ok, value) settles. Incoming bytes
    /// arrive as base64 through __galvilixSerialData; with no active reader they are queued, and
    /// past 1 MB the oldest chunks are dropped but one is always kept. A cancelled readable is
    /// replaced by a new one on the next access. Writes are base64-encoded in 0x8000-byte slices,
    /// and a disconnect event tears the port down with an error.
    /// </summary>
    private const string SerialPolyfillJs = @"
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
