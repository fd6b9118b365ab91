/// <summary>
/// Main sets up WinForms, starts the local server for the "web" folder beside the executable and
/// runs MainForm with it, showing an error box and exiting if index.html is missing or no port is
/// free.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}

static class Program
{
    [System.STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        // O bundle web do editor fica na pasta "web" ao lado do exe.
        using var server = new GalviLix.LocalWebServer(System.IO.Path.Combine(System.AppContext.BaseDirectory, "web"));
        // The check runs before Start so that a missing bundle never binds a port.
        if (!server.WebRootExists)
        {
            Fail("Os arquivos do editor não foram encontrados (pasta web ao lado do programa). Instale o GalviLix Editor de novo.");
            return;
        }
        // Only the no-free-port error is caught; other exceptions propagate.
        try { server.Start(); }
        catch (System.InvalidOperationException ex) { Fail(ex.Message); return; }
        // The using declaration disposes the server after Run returns, when the main form closes.
        System.Windows.Forms.Application.Run(new GalviLix.MainForm(server));
    }

    private static void Fail(string message) =>
        System.Windows.Forms.MessageBox.Show(message, "GalviLix Editor",
            System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
}
