// Substituto do runtime WebView2 (motor do Edge), que só roda no Windows. Sem motor de script:
// Navigate busca a página por HTTP; ExecuteScriptAsync escreve o script, uma linha, na saída
// padrão; depois da primeira página carregada, cada linha da entrada padrão é o que a página faz:
// "{..." é uma mensagem postada (WebMessageReceived), "window.open X" pede uma janela nova para X
// (NewWindowRequested), outra linha é um endereço clicado.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly SynchronizationContext _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        private readonly List<string> _documentScripts = new List<string>();
        private Thread? _page;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
#pragma warning disable CS0067 // sem motor, nada cai ou baixa arquivo
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
#pragma warning restore CS0067

        /// <summary>Guarda o script (não há motor para rodá-lo) e devolve seu id.</summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            _documentScripts.Add(javaScript);
            return Task.FromResult(_documentScripts.Count.ToString());
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.Out.WriteLine(javaScript);
            Console.Out.Flush();
            return Task.FromResult("null");
        }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
                _ui.Post(_ => Completed(false, CoreWebView2WebErrorStatus.OperationCanceled), null);
            else
                _ = Load(uri);
        }

        private async Task Load(string uri)
        {
            CoreWebView2WebErrorStatus status;
            try
            {
                // Uma conexão por carga, fechada ao fim: nada fica preso na porta do servidor local.
                using var http = new HttpClient(new HttpClientHandler { UseProxy = false });
                using HttpResponseMessage res = await http.GetAsync(uri).ConfigureAwait(false);
                status = res.IsSuccessStatusCode ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse;
            }
            catch (Exception) { status = CoreWebView2WebErrorStatus.CannotConnect; }
            _ui.Post(_ =>
            {
                Source = uri;
                Completed(status == CoreWebView2WebErrorStatus.Unknown, status);
            }, null);
        }

        private void Completed(bool ok, CoreWebView2WebErrorStatus status)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok, status));
            if (!ok || _page != null) return;
            _page = new Thread(ReadPage) { IsBackground = true, Name = "pagina (entrada padrao)" };
            _page.Start();
        }

        /// <summary>A página: cada linha da entrada padrão é uma mensagem postada, uma janela nova pedida
        /// ou um link clicado.</summary>
        private void ReadPage()
        {
            string? line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string act = line.Trim();
                if (act.Length == 0) continue;
                _ui.Post(_ =>
                {
                    if (act.StartsWith("{", StringComparison.Ordinal))
                        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, act));
                    else if (act.StartsWith("window.open ", StringComparison.Ordinal))
                        NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(act.Substring(12).Trim()));
                    else
                        Navigate(act);
                }, null);
            }
        }
    }

    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, ErrorHttpInvalidServerResponse, OperationCanceled }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status)
        {
            IsSuccess = isSuccess; WebErrorStatus = status;
        }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json)
        {
            Source = source; WebMessageAsJson = json;
        }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public string ResultFilePath { get; set; } = "";
        public bool Handled { get; set; }
    }
}
