using System.Text.Json;
using VelteTix.Shared.Localization;

namespace VelteTix.Viewer;

/// <summary>Reads the Updater's public status file: refuses start while an update installs, counts down while one is due.</summary>
internal sealed class UpdateNotification : IDisposable
{
    private sealed record UpdateStatus(int Schema, string State, string Version, DateTimeOffset DeadlineUtc, string Message);

    internal static string StatusFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelteTix", "Updates", "status.json");
    private readonly Form main;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    private Form? notice;
    private Label? countdown;
    private DateTimeOffset dismissed;

    private UpdateNotification(Form main)
    {
        this.main = main;
        timer.Tick += (_, _) => Check();
        timer.Start();
    }

    private static UpdateStatus? Read(string state)
    {
        try
        {
            var status = File.Exists(StatusFile) ? JsonSerializer.Deserialize<UpdateStatus>(File.ReadAllText(StatusFile)) : null;
            // Only schema 1 counts, in the requested state and with a deadline still ahead. An
            // expired, missing, unreadable or malformed file reads as no status, so it never
            // blocks start.
            return status is { Schema: 1 } && status.State == state && status.DeadlineUtc > DateTimeOffset.UtcNow ? status : null;
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    public static bool InstallationInProgress() => Read("installing") is not null;

    public static void ShowInstallationInProgress(IWin32Window? owner) =>
        UiText.Message(owner, Read("installing")?.Message ?? "Installing the required update. VelteTix will restart automatically.",
            "VelteTix update", MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>Watches the status file while the window runs.</summary>
    public static UpdateNotification Start(Form main) => new(main);

    private void Check()
    {
        if (InstallationInProgress())
        {
            // An installing update shuts the main window as well as the notice.
            Close();
            main.Close();
            return;
        }
        var due = Read("available");
        // After OK, dismissed holds the deadline the user saw. A new deadline shows the notice
        // again. The default value never equals a future deadline.
        if (due is null || due.DeadlineUtc == dismissed)
        {
            if (due is null) Close();
            return;
        }
        if (notice is null)
        {
            notice = new Form
            {
                Text = UiText.T("VelteTix update"), ClientSize = new Size(420, 170), FormBorderStyle = FormBorderStyle.FixedDialog, TopMost = true,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterScreen
            };
            var message = new Label { Text = UiText.T(due.Message), Bounds = new Rectangle(14, 14, 392, 60) };
            countdown = new Label { Bounds = new Rectangle(14, 80, 392, 40), Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold) };
            var ok = new Button { Text = UiText.T("OK"), Bounds = new Rectangle(316, 128, 90, 30) };
            // The deadline is captured now, so OK records the deadline that was shown, not a later
            // one.
            var deadline = due.DeadlineUtc;
            ok.Click += (_, _) => { dismissed = deadline; Close(); };
            notice.Controls.AddRange([message, countdown, ok]);
            notice.Show();
        }
        // Rounds up and never shows less than zero: 2.1 s left shows 3.
        countdown!.Text = UiText.F("Version {0} is installed in {1} seconds.", due.Version,
            Math.Max(0, (int)Math.Ceiling((due.DeadlineUtc - DateTimeOffset.UtcNow).TotalSeconds)));
    }

    private void Close()
    {
        // Disposing the form also closes it.
        notice?.Dispose();
        notice = null;
    }

    public void Dispose()
    {
        timer.Dispose();
        Close();
    }
}
