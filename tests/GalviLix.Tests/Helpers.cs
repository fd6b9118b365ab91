using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using GalviLix;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalviLix.Tests;

/// A página vista pelo app: guarda cada script que ele roda.
sealed class Page : IEditorHost
{
    private readonly ConcurrentQueue<string> _scripts = new();
    public bool EditorLoaded => true;
    public void RunJs(string script) => _scripts.Enqueue(script);
    public string[] Scripts => _scripts.ToArray();

    /// Espera até um script que contenha o texto; devolve-o, ou falha no prazo.
    public string WaitFor(string text, double seconds = 10)
    {
        string? hit = null;
        Until(() => (hit = Scripts.FirstOrDefault(s => s.Contains(text))) != null, seconds);
        return hit ?? throw new Xunit.Sdk.XunitException($"nenhum script com {text} em {seconds} s:\n" + string.Join("\n", Scripts));
    }

    public static bool Until(Func<bool> done, double seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) return false;
            Thread.Sleep(50);
        }
        return true;
    }
}

static class Env
{
    public static readonly string AppData = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalviLix");

    /// Grava settings.json antes de um Settings novo lê-lo. O AP aponta sempre para esta máquina.
    public static Settings Settings(string apHost = "http://127.0.0.2:8199", string? last = null)
    {
        Directory.CreateDirectory(AppData);
        var kv = new Dictionary<string, string> { ["apHost"] = apHost };
        if (last != null) kv["lastApiHost"] = last;
        File.WriteAllText(Path.Combine(AppData, "settings.json"), JsonSerializer.Serialize(kv));
        return new Settings();
    }

    public static string Log
    {
        get { string file = Path.Combine(AppData, "galvilix.log"); return File.Exists(file) ? File.ReadAllText(file) : ""; }
    }
}

/// O programa num processo seu, como o README o inicia (Program.Main, web/ ao lado do exe). A página
/// fala pelo substituto do WebView2: Say escreve na entrada padrão, a saída padrão cai em Page.
sealed class App : IDisposable
{
    private readonly Process _process;
    public readonly Page Page = new();

    public App()
    {
        Env.Settings();
        _process = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "GalviLix.exe"))
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true })!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) Page.RunJs(e.Data); };
        _process.BeginOutputReadLine();
    }

    public void Say(string line) => _process.StandardInput.WriteLine(line);

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
