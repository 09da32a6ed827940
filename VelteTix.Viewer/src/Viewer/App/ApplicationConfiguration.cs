namespace VelteTix.Viewer;

/// <summary>The .NET Framework form of what the newer SDK generates for Windows Forms start-up.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Must run before any window is created; once a window exists this call throws
        // InvalidOperationException.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>The command line of a desktop shortcut: --connect-id ID [--mode MODE].</summary>
internal static class CommandLineConnection
{
    public const string ViewerHelp = "VelteTix Viewer [--connect-id ID [--mode control|view|terminal|files|shutdown|chat|voice|message]]\n" +
        "       VelteTix Viewer --render-preview|--render-account|--render-plans|--render-pair|--render-connection FILE.png";

    /// <summary>The connection a shortcut names, or null; an unknown or incomplete argument shows the usage and names none.</summary>
    public static string? Id(string[] arguments, string help)
    {
        string? id = null;
        for (var i = 0; i < arguments.Length; i++)
        {
            // A flag takes the next argument as its value. A flag given as the last argument, or
            // any other argument, shows the usage and returns null.
            if (arguments[i] is "--connect-id" or "--mode" && i + 1 < arguments.Length)
            {
                // The --mode value is skipped and not returned. If --connect-id is repeated, the
                // last value wins.
                if (arguments[i] == "--connect-id") id = arguments[i + 1];
                i++;
                continue;
            }
            MessageBox.Show(help, "VelteTix Viewer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        return id;
    }
}

/// <summary>Hides the main window to the notification area instead of closing it, and brings it back.</summary>
internal sealed class WindowTrayState : IDisposable
{
    private readonly Form form;
    private readonly Action hidden;
    public bool AllowClose { get; set; }

    public WindowTrayState(Form form, Action hidden)
    {
        this.form = form;
        this.hidden = hidden;
        form.FormClosing += Closing;
    }

    private void Closing(object? sender, FormClosingEventArgs e)
    {
        // Only a user close is turned into hiding. Shutdown, Application.Exit and other reasons
        // close the form, and so does any close once AllowClose is set.
        if (AllowClose || e.CloseReason != CloseReason.UserClosing) return;
        e.Cancel = true;
        Hide();
    }

    public void Hide()
    {
        form.Hide();
        hidden();
    }

    public void Restore()
    {
        form.Show();
        // Show alone would leave a minimized window minimized.
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.BringToFront();
        form.Activate();
    }

    /// <summary>
    /// Removes the handler so this object no longer intercepts closing.
    /// </summary>
    public void Dispose() => form.FormClosing -= Closing;
}
