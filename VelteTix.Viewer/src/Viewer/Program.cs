/*
 * Starts the viewer. An argument pair beginning with a --render- option renders one form to
 * args[1] and exits, before localization or the update check run. Otherwise the program refuses to
 * start during an update installation, parses --connect-id and --mode, and claims the single UI
 * instance. A second launch passes its request to the running instance. Launch requests that
 * arrive before the main window exists are queued and replayed when it is shown.
 */
using System.Windows.Forms;
using VelteTix.Shared.Localization;
using System.Collections.Generic;
namespace VelteTix.Viewer;

static class Program {
    [STAThread]
    static void Main(string[] args) {
        ApplicationConfiguration.Initialize();
        if (args.Length == 2 && args[0] == "--render-preview") {
            using var form = new MainForm(null, "control");
            form.Shown += (_, _) => form.SelectPreviewComputer();
            NativeUi.Render(form, args[1]);
            return;
        }
        if (args.Length == 2 && args[0] == "--render-account") {
            using var account = new CloudWorkspace();
            NativeUi.Render(new CloudAccountForm(account), args[1]);
            return;
        }
        if (args.Length == 2 && args[0] == "--render-plans") {
            using var account = new CloudWorkspace();
            using var form = new CloudAccountForm(account);
            // Selecting the second tab renders the plans page instead of the account page.
            form.Controls.OfType<TabControl>().Single().SelectedIndex = 1;
            NativeUi.Render(form, args[1]);
            return;
        }
        if (args.Length == 2 && args[0] == "--render-pair") {
            using var account = new CloudWorkspace();
            NativeUi.Render(new CloudPairForm(account), args[1]);
            return;
        }
        if (args.Length == 2 && args[0] == "--render-connection") {
            NativeUi.Render(new ConnectionForm(new Computer { Name = "", Group = "" }, false), args[1]);
            return;
        }
        UiText.Initialize("Viewer");
        if (UpdateNotification.InstallationInProgress()) {
            UpdateNotification.ShowInstallationInProgress(null);
            return;
        }
        string? connection = null;
        string mode = "control";
        // Each option takes the following argument as its value, and a later occurrence overrides
        // an earlier one; a trailing option without a value is ignored.
        for (var i = 0; i + 1 < args.Length; i++) {
            if (args[i] == "--connect-id") connection = args[i + 1];
            if (args[i] == "--mode") mode = args[i + 1];
        }
        var request = new ViewerLaunchRequest(connection, mode);
        // An invalid request is replaced by a plain control launch rather than rejected.
        if (!ViewerUiInstance.Valid(request)) request = new(null, "control");
        MainForm? main = null;
        var pending = new Queue<ViewerLaunchRequest>();
        // The callback can fire before main is assigned, so those launches are queued instead of
        // being lost.
        using var ui = ViewerUiInstance.TryAcquire(launch => {
            if (main is null) pending.Enqueue(launch);
            else main.ActivateLaunch(launch);
        });
        // A null result means another instance holds the UI. The message appears only when that
        // instance cannot be activated.
        if (ui is null) {
            if (!ViewerUiInstance.ActivateExisting(request))
                MessageBox.Show(UiText.T("Viewer is already running. Open it from its icon beside the clock."), "VelteTix Viewer",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var window = main = new MainForm(request.ConnectionId, request.Mode);
        window.Shown += (_, _) => {
            while (pending.TryDequeue(out var launch)) window.ActivateLaunch(launch);
        };
        using var updateMonitor = UpdateNotification.Start(window);
        Application.Run(window);
    }
}
