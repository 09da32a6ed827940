/*
 * Lets the user serve a local boot image to a remote machine's firmware over Intel AMT and then
 * ask AMT to boot from it. The Start button toggles: with no AmtStorage it builds one from the
 * chosen path and sector mode, wires its Status and Progress events to the status label, and
 * connects. With an AmtStorage already present, it tears it down through Stop. "Boot image next
 * time" is enabled only while redirection runs and uses a separate AmtManagement connection.
 * Closing the form sets the closing flag, blanks the password and stops redirection.
 */
using VelteTix.Shared.Localization;

namespace VelteTix.Viewer;

sealed class AmtStorageForm : Form
{
	readonly Computer computer;
	/// <summary>
	/// Not readonly because FormClosed blanks it.
	/// </summary>
	string password;
	AmtStorage? storage;
	readonly TextBox image;
	readonly CheckBox floppy;
	readonly Label status;
	readonly Button start, boot, browse;
	/// <summary>
	/// Set when the form closes so late Status and Progress events stop posting updates to the
	/// closed form.
	/// </summary>
	bool closing;

	public AmtStorageForm(Computer computer, string password)
	{
		this.computer = computer;
		this.password = password;
		NativeUi.Setup(this, UiText.F("{0} — Intel AMT image redirection", computer.Name), 590, 310, true);
		UiText.BindText(this, () => UiText.F("{0} — Intel AMT image redirection", computer.Name));
		Controls.Add(NativeUi.Label("Local boot image:", 15, 22, 560, 22));
		image = new TextBox { Bounds = new Rectangle(15, 52, 445, 26), ReadOnly = true };
		Controls.Add(image);
		floppy = new CheckBox { Text = "Floppy / disk image (512-byte sectors); otherwise ISO (2048-byte sectors)", Bounds = new Rectangle(15, 100, 560, 28) };
		Controls.Add(floppy);
		status = new Label { Text = "Select a bootable image. It is exposed to firmware read-only.", Bounds = new Rectangle(15, 145, 560, 65) };
		Controls.Add(status);
		browse = NativeUi.Button("Browse...", 475, 50, 95, (_, _) =>
		{
			using var dialog = new OpenFileDialog { Filter = "Boot images (*.iso;*.img)|*.iso;*.img|All files (*.*)|*.*" };
			if (dialog.ShowDialog(this) == DialogResult.OK)
			{
				image.Text = dialog.FileName;
				// The extension picks the default mode: "disk.IMG" checks floppy, "boot.iso"
				// clears it. The user can still change it before starting.
				floppy.Checked = Path.GetExtension(dialog.FileName).Equals(".img", StringComparison.OrdinalIgnoreCase);
			}
		});
		Controls.Add(browse);
		start = NativeUi.Button("Start redirection", 15, 250, 140, async (_, _) =>
		{
			// A second click while serving acts as Stop.
			if (storage is not null)
			{
				await Stop();
				return;
			}
			try
			{
				storage = new AmtStorage(image.Text, floppy.Checked);
				// Events may arrive off the UI thread, so BeginInvoke moves the label update onto
				// it.
				storage.Status += text => { if (!closing && IsHandleCreated) BeginInvoke(() => status.Text = text); };
				storage.Progress += bytes => { if (!closing && IsHandleCreated) BeginInvoke(() => status.Text = UiText.F("Serving image: {0:N0} bytes read by firmware. Keep this window open.", bytes)); };
				await storage.ConnectAsync(computer.AmtHost, computer.AmtKvmPort, computer.AmtFingerprint, computer.AmtUsername, password);
				start.Text = "Stop redirection";
				boot.Enabled = true;
				// The image and sector mode are locked while serving because the storage was built
				// from them.
				browse.Enabled = floppy.Enabled = false;
			}
			catch (Exception error)
			{
				status.Text = UiText.T(error.Message);
				// Stop also disposes a storage whose connect failed, and resets the buttons.
				await Stop();
			}
		});
		boot = NativeUi.Button("Boot image next time", 167, 250, 173, async (_, _) =>
		{
			try
			{
				// Uses AmtPort rather than the KVM port, and is disposed after each click.
				using var management = new AmtManagement(computer.AmtHost, computer.AmtPort, computer.AmtFingerprint, computer.AmtUsername, password);
				await management.BootImageAsync(floppy.Checked);
				status.Text = "Image selected for the next boot. Reset/power-on separately; keep redirection running.";
			}
			catch (Exception error) { status.Text = UiText.T(error.Message); }
		});
		boot.Enabled = false;
		Controls.Add(start);
		Controls.Add(boot);
		var close = NativeUi.Button("Close", 475, 250, 95, (_, _) => Close());
		Controls.Add(close);
		CancelButton = close;
		FormClosed += async (_, _) =>
		{
			closing = true;
			password = "";
			await Stop();
		};
	}

	async Task Stop()
	{
		if (storage is not null)
		{
			// Dispose errors are swallowed so the UI reset below still runs.
			try { await storage.DisposeAsync(); } catch { }
			storage = null;
		}
		start.Text = "Start redirection";
		boot.Enabled = false;
		browse.Enabled = floppy.Enabled = true;
	}
}
