// Substituto do runtime WebView2 (motor do Edge), que só roda no Windows. O controle não desenha
// nada: a página carregada conversa com o app pela entrada e saída padrão (ver CoreWebView2).
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get; set; }
        public bool AllowExternalDrop { get; set; }

        /// <summary>Cria o núcleo na thread de quem chama (a da UI): seus eventos voltam para ela.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2();
            return Task.CompletedTask;
        }
    }
}
