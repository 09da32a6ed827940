/*
 * Builds a modal dialog that edits one address-book computer entry and, when the user confirms,
 * produces a new Computer from the edited fields. A tree on the left picks which of four
 * same-sized panels is visible. Every control is created once in the constructor and captured by
 * the readValues closure. That closure checks the inputs in a fixed order, throws
 * ArgumentException on the first bad one, and otherwise builds the result. The OK button runs the
 * closure and closes the dialog only if it succeeds. For a cloud entry the direct-connection
 * fields are hidden or read-only, and most values are copied from the source instead. A small
 * single-line text prompt dialog follows.
 */
using VelteTix.Shared.Localization;
namespace VelteTix.Viewer;
public sealed class ConnectionForm : Form
{
    /// <summary>
    /// Holds the closure assigned in the constructor, which reads the controls, validates them and
    /// returns a new Computer, or throws ArgumentException.
    /// </summary>
    private Func<Computer> readValues;
    /// <summary>
    /// Starts as the source entry and is replaced only when OK succeeds, so after Cancel or a
    /// failed check it still refers to the unchanged source.
    /// </summary>
    public Computer Computer { get; private set; }
    /// <summary>
    /// Runs the same validation and build as OK without closing the dialog, so callers must be
    /// ready for ArgumentException on invalid input.
    /// </summary>
    internal Computer ReadValues() => readValues();
    /// <summary>
    /// connect changes only the window title and the confirm button text; the fields and validation
    /// are the same in both modes.
    /// </summary>
    public ConnectionForm(Computer source, bool connect = false)
    {
        // Cloud mode is decided once from the source, and it sets the labels, which controls are
        // shown and which values readValues copies from source instead of from the controls.
        var cloud = source.CloudConnection;
        Computer = source;
        // With connect false, an empty Host is treated as a new entry; any other host gets the
        // properties title.
        NativeUi.Setup(this, connect ? "Connect To" : source.Host.Length == 0 ? "New Connection" : "Connection Properties", 640, 490);
        var tree = new TreeView { Bounds = new Rectangle(12, 12, 195, 424), HideSelection = false };
        var general = tree.Nodes.Add("General");
        var securityNode = tree.Nodes.Add("ZALDEREN Security");
        var remote = tree.Nodes.Add("Remote Screen");
        var controlNode = remote.Nodes.Add("Full Control");
        tree.Nodes.Add("Chat");
        remote.Expand();
        var panel = new Panel { Bounds = new Rectangle(220, 12, 408, 424) };
        // Shares the general panel's bounds, like the gateway and screen panels below; the
        // AfterSelect handler shows one of them at a time.
        var security = new Panel { Bounds = panel.Bounds, Visible = false };
        panel.Controls.Add(NativeUi.Label("Name of the entry", 0, 1, 180, 22));
        var name = NativeUi.TextBox(source.Name, 0, 22, 398);
        name.Name = "connectionName";
        panel.Controls.Add(name);
        panel.Controls.Add(NativeUi.Label(cloud ? "Connection" : "IP address or DNS name", 0, 65, 260, 22));
        panel.Controls.Add(NativeUi.Label(cloud ? "" : "Port", 285, 65, 90, 22));
        var host = NativeUi.TextBox(source.Host, 0, 86, 258);
        var port = NativeUi.TextBox(source.Port.ToString(), 285, 86, 113);
        host.Name = "connectionHost";
        port.Name = "connectionPort";
        panel.Controls.Add(host); panel.Controls.Add(port);
        var useDefault = new CheckBox
        {
            Text = "Use default port",
            Bounds = new Rectangle(285, 115, 130, 24),
            Checked = source.Port == 4899
        };
        // Checking the box writes 4899 back into the port box and locks it; unchecking only
        // unlocks it and keeps the current text.
        useDefault.CheckedChanged += (_, _) =>
        {
            port.Enabled = !useDefault.Checked;
            if (useDefault.Checked) port.Text = "4899";
        };
        // Needed because Checked was set in the initializer before the handler was attached, so
        // the handler did not run for the initial state.
        port.Enabled = !useDefault.Checked;
        panel.Controls.Add(useDefault);
        panel.Controls.Add(NativeUi.Label("Address book", 0, 153, 180, 22));
        panel.Controls.Add(NativeUi.Label("Folder:", 0, 183, 70, 22));
        var group = NativeUi.TextBox(source.Group, 73, 180, 325);
        group.Name = "connectionGroup";
        panel.Controls.Add(group);
        var transport = new GroupBox { Text = cloud ? "Saved Internet connection" : "Direct TCP/IP connection", Bounds = new Rectangle(0, 225, 398, 182) };
        transport.Controls.Add(NativeUi.Label(cloud
            ? "Connects through the ZALDEREN relay using the Viewer account approved on this Server. No IP address, copied key or Server password is required."
            : "Connects to VelteTix Server using its IP address or DNS name. Both computers require a direct network route.", 14, 25, 365, 58));
        transport.Controls.Add(NativeUi.Label(cloud
            ? "Saved access lasts until revoked. The Server must be online and your Viewer account must have an active trial or subscription."
            : "Default port: 4899\nConfigure server identity under ZALDEREN Security.", 14, 98, 365, 58));
        panel.Controls.Add(transport);

        security.Controls.Add(NativeUi.Label("Authentication:", 0, 1, 300, 22));
        var authentication = new ComboBox { Bounds = new Rectangle(0, 22, 398, 26), DropDownStyle = ComboBoxStyle.DropDownList };
        authentication.Items.AddRange(new object[] { "ZALDEREN Security", "Windows Security (Kerberos / NTLM)" });
        // Only the exact string "windows" selects the second item; any other value, including null
        // or empty, shows the first. On save the index maps back to one of two fixed identifiers.
        authentication.SelectedIndex = source.Authentication == "windows" ? 1 : 0;
        UiText.BindItems(authentication);
        authentication.Name = "authenticationMethod";
        security.Controls.Add(authentication);
        security.Controls.Add(NativeUi.Label("User name:", 0, 65, 180, 22));
        var user = NativeUi.TextBox(source.Username, 0, 88, 398);
        user.Name = "connectionUsername";
        security.Controls.Add(user);
        security.Controls.Add(NativeUi.Label("Server SHA-256 fingerprint:", 0, 129, 380, 22));
        var fingerprint = NativeUi.TextBox(source.Fingerprint, 0, 152, 398); fingerprint.Name = "serverFingerprint";
        fingerprint.Multiline = true; fingerprint.Height = 57; fingerprint.Font = new Font("Consolas", 9); security.Controls.Add(fingerprint);
        security.Controls.Add(NativeUi.Label("Copy this from the Server's Options dialog through a trusted channel. Passwords are requested when connecting and are never saved in the address book.", 0, 220, 398, 78));
        security.Controls.Add(NativeUi.Label("MAC address (optional, for Wake on LAN):", 0, 317, 398, 22));
        var mac = NativeUi.TextBox(source.Mac, 0, 342, 398);
        security.Controls.Add(mac);

        var throughNode = tree.Nodes.Add("Connect through host");
        var gateway = new Panel { Bounds = panel.Bounds, Visible = false };
        // The gateway counts as enabled when the saved gateway host has non-whitespace text.
        var gatewayEnabled = new CheckBox { Text = "Connect through another ZALDEREN Server", Checked = !string.IsNullOrWhiteSpace(source.GatewayHost), Bounds = new Rectangle(0, 0, 398, 26) };
        gatewayEnabled.Name = "gatewayEnabled";
        gateway.Controls.Add(gatewayEnabled);
        gateway.Controls.Add(NativeUi.Label("Gateway IP address or DNS name:", 0, 45, 398, 22));
        var gatewayHost = NativeUi.TextBox(source.GatewayHost ?? "", 0, 70, 270);
        gateway.Controls.Add(gatewayHost);
        var gatewayPort = NativeUi.TextBox(source.GatewayPort.ToString(), 285, 70, 113);
        gateway.Controls.Add(gatewayPort);
        gateway.Controls.Add(NativeUi.Label("Gateway user name:", 0, 115, 398, 22));
        var gatewayUser = NativeUi.TextBox(source.GatewayUsername, 0, 140, 398);
        gateway.Controls.Add(gatewayUser);
        gateway.Controls.Add(NativeUi.Label("Gateway SHA-256 fingerprint:", 0, 186, 398, 22));
        var gatewayPin = NativeUi.TextBox(source.GatewayFingerprint ?? "", 0, 211, 398);
        gatewayPin.Multiline = true; gatewayPin.Height = 50; gateway.Controls.Add(gatewayPin);
        var gatewayAuth = new ComboBox { Bounds = new Rectangle(0, 282, 398, 26), DropDownStyle = ComboBoxStyle.DropDownList };
        gatewayAuth.Items.AddRange(new object[] { "ZALDEREN Security", "Windows Security" });
        // Uses the same rule as the main authentication box: only "windows" selects the second
        // item.
        gatewayAuth.SelectedIndex = source.GatewayAuthentication == "windows" ? 1 : 0;
        UiText.BindItems(gatewayAuth);
        gateway.Controls.Add(gatewayAuth);
        gateway.Controls.Add(NativeUi.Label("The gateway account must have Connect through host permission. Gateway and remote-PC passwords are requested separately.", 0, 333, 398, 74));
        var screenOptions = new Panel { Bounds = panel.Bounds, Visible = false };
        screenOptions.Controls.Add(NativeUi.Label("Remote screen settings", 0, 0, 398, 22));
        screenOptions.Controls.Add(NativeUi.Label("Image quality:", 0, 43, 398, 22));
        var imageQuality = new ComboBox { Bounds = new Rectangle(0, 67, 398, 26), DropDownStyle = ComboBoxStyle.DropDownList };
        imageQuality.Name = "imageQuality";
        imageQuality.Items.AddRange(new object[] { "Low bandwidth", "Balanced", "High quality" });
        // Maps the saved quality to three presets: 40 or below is low, 85 or above is high, and
        // anything in between is balanced. For example, 50 shows Balanced and is saved back as 70,
        // so saving normalizes the value.
        imageQuality.SelectedIndex = source.Quality <= 40 ? 0 : source.Quality >= 85 ? 2 : 1;
        UiText.BindItems(imageQuality);
        screenOptions.Controls.Add(imageQuality);
        screenOptions.Controls.Add(NativeUi.Label("Colors:", 0, 114, 398, 22));
        var colorBits = new ComboBox { Bounds = new Rectangle(0, 138, 398, 26), DropDownStyle = ComboBoxStyle.DropDownList };
        colorBits.Name = "colorBits";
        colorBits.Items.AddRange(new object[] { "2 colors", "4 colors", "16 colors", "256 colors", "65K colors", "True color" });
        // Maps bit depth to an item index. Any unlisted depth, such as 24 or 32, shows True color,
        // which is saved back as 24.
        colorBits.SelectedIndex = source.ColorBits switch { 1 => 0, 2 => 1, 4 => 2, 8 => 3, 16 => 4, _ => 5 };
        UiText.BindItems(colorBits);
        screenOptions.Controls.Add(colorBits);
        screenOptions.Controls.Add(NativeUi.Label("Maximum frames per second:", 0, 187, 300, 22));
        // Clamped because a Value outside Minimum..Maximum would throw; a saved 0 shows as 1 and a
        // saved 120 as 60.
        var frameRate = new NumericUpDown { Minimum = 1, Maximum = 60, Value = Math.Clamp(source.FrameRate, 1, 60), Bounds = new Rectangle(300, 184, 98, 26) };
        screenOptions.Controls.Add(frameRate); frameRate.Name = "frameRate";
        var fit = new CheckBox { Text = "Scale the remote screen to fit the window", Checked = source.FitToWindow, Bounds = new Rectangle(0, 240, 398, 26) };
        var syncClipboard = new CheckBox { Text = "Synchronize text clipboard (requires permission)", Checked = source.SyncClipboard, Bounds = new Rectangle(0, 285, 398, 26) };
        var fullKeyboard = new CheckBox { Text = "Full keyboard control while remote screen has focus", Checked = source.FullKeyboard, Bounds = new Rectangle(0, 330, 398, 26) };
        screenOptions.Controls.AddRange(new Control[] { fit, syncClipboard, fullKeyboard });

        // For cloud entries the host box shows fixed text, is read-only and widens over the hidden
        // port controls; readValues takes the host from source instead.
        if (cloud)
        {
            host.Text = "ZALDEREN cloud";
            host.ReadOnly = true;
            host.Width = 398;
            port.Visible = useDefault.Visible = false;
            // Hides every control already on the security panel, including user name and
            // fingerprint, so the added labels replace them. The MAC box is shown again because
            // its text is still saved for cloud entries.
            foreach (Control control in security.Controls) control.Visible = false;
            security.Controls.Add(NativeUi.Label("Paired Internet access", 0, 1, 398, 22));
            security.Controls.Add(NativeUi.Label("This computer's identity and your approved Viewer account were saved during pairing. Security is managed automatically; no copied key or Server user name is needed.", 0, 42, 398, 94));
            security.Controls.Add(NativeUi.Label("To change the approved account or Server identity, revoke this connection and pair again with its owner. Access remains saved until revoked.", 0, 157, 398, 83));
            security.Controls.Add(NativeUi.Label("MAC address (optional, for local Wake on LAN):", 0, 317, 398, 22));
            mac.Visible = true;
            // The gateway page likewise hides its inputs; for cloud entries all gateway values are
            // copied from source.
            foreach (Control control in gateway.Controls) control.Visible = false;
            gateway.Controls.Add(NativeUi.Label("The ZALDEREN relay is selected automatically for this paired Internet connection. No gateway address, user name or security key is required.", 0, 1, 398, 105));
        }
        Controls.Add(gateway);
        Controls.Add(screenOptions);
        // The security and through-host nodes show their own panels, and Remote Screen and Full
        // Control share the screen panel. General, Chat and any other node fall back to the
        // general panel.
        tree.AfterSelect += (_, _) =>
        {
            security.Visible = tree.SelectedNode == securityNode;
            gateway.Visible = tree.SelectedNode == throughNode;
            screenOptions.Visible = tree.SelectedNode == remote || tree.SelectedNode == controlNode;
            panel.Visible = !security.Visible && !gateway.Visible && !screenOptions.Visible;
        };

        var divider = new Label { BorderStyle = BorderStyle.Fixed3D, Bounds = new Rectangle(12, 445, 616, 2) };
        readValues = () =>
        {
            // These start from the saved values and are overwritten only in the direct branch, so
            // cloud entries keep their saved port and fingerprint.
            var parsedPort = source.Port;
            var serverPin = source.Fingerprint;
            // Strips spaces, colons and line breaks so a fingerprint pasted as colon-separated
            // pairs or wrapped over lines still passes. For example, 32 pairs like "AB:CD:…"
            // become 64 hex characters.
            var gatewayPinValue = gatewayPin.Text.Replace(" ", "").Replace(":", "").Replace("\r", "").Replace("\n", "");
            if (cloud)
            {
                // Checks the saved source rather than the controls, because no cloud identity
                // field can be edited here.
                if (!Phonebook.HasValidCloudIdentity(source))
                    throw new ArgumentException("This saved Internet connection is incomplete. Revoke it and pair again with its owner.");
            }
            else
            {
                // Uri.CheckHostName accepts IPv4, IPv6 and DNS names; only text it cannot
                // classify, such as empty text, is rejected.
                if (Uri.CheckHostName(host.Text.Trim()) == UriHostNameType.Unknown)
                    throw new ArgumentException("Enter a valid IP address or DNS name.");
                // The port must parse and lie in 1..65535, so "0", "70000" or "abc" fail.
                if (!int.TryParse(port.Text, out parsedPort) || parsedPort is < 1 or > 65535)
                    throw new ArgumentException("Enter a valid TCP port.");
                serverPin = fingerprint.Text.Replace(" ", "").Replace(":", "").Replace("\r", "").Replace("\n", "");
                // A SHA-256 hash in hex is 64 digits. Before throwing, the tree switches to the
                // security page so the failing field is visible.
                if (serverPin.Length != 64 || !serverPin.All(Uri.IsHexDigit))
                {
                    tree.SelectedNode = securityNode;
                    throw new ArgumentException("Paste the server's complete SHA-256 fingerprint under ZALDEREN Security.");
                }
                if (string.IsNullOrWhiteSpace(user.Text))
                    throw new ArgumentException("Enter the server user name under ZALDEREN Security.");
                // Runs only when the gateway is enabled. The int.Parse of the gateway port in the
                // result relies on this check having passed; when disabled, the port is replaced
                // by 4899 and never parsed. A failure switches the tree to the through-host page.
                if (gatewayEnabled.Checked && (Uri.CheckHostName(gatewayHost.Text.Trim()) == UriHostNameType.Unknown || !int.TryParse(gatewayPort.Text, out var parsedGatewayPort) || parsedGatewayPort is < 1 or > 65535 || gatewayPinValue.Length != 64 || !gatewayPinValue.All(Uri.IsHexDigit)))
                {
                    tree.SelectedNode = throughNode;
                    throw new ArgumentException("Enter a valid gateway address, port and complete SHA-256 fingerprint.");
                }
            }
            // Builds a new object rather than changing source. Ids, cloud ids, the
            // Windows-credentials flag and the remaining host fields are copied unchanged because
            // no control edits them. An empty name falls back to the trimmed host, or to the saved
            // name for cloud entries.
            return new Computer
            {
                Id = source.Id,
                CloudConnection = source.CloudConnection,
                CloudServerId = source.CloudServerId,
                CloudGrantId = source.CloudGrantId,
                ManagedAccountId = source.ManagedAccountId,
                Name = string.IsNullOrWhiteSpace(name.Text) ? (cloud ? source.Name : host.Text.Trim()) : name.Text.Trim(),
                Group = Phonebook.Folder(group.Text),
                Host = cloud ? source.Host : host.Text.Trim(),
                Port = parsedPort,
                Username = cloud ? source.Username : user.Text.Trim(),
                Fingerprint = serverPin,
                Mac = mac.Text.Trim(),
                Authentication = cloud ? source.Authentication : authentication.SelectedIndex == 1 ? "windows" : "zalderen",
                UseCurrentWindowsCredentials = source.UseCurrentWindowsCredentials,
                Quality = imageQuality.SelectedIndex == 0 ? 35 : imageQuality.SelectedIndex == 2 ? 90 : 70,
                ColorBits = colorBits.SelectedIndex switch { 0 => 1, 1 => 2, 2 => 4, 3 => 8, 4 => 16, _ => 24 },
                FrameRate = (int)frameRate.Value,
                FitToWindow = fit.Checked,
                SyncClipboard = syncClipboard.Checked,
                FullKeyboard = fullKeyboard.Checked,
                GatewayHost = cloud ? source.GatewayHost : gatewayEnabled.Checked ? gatewayHost.Text.Trim() : null,
                GatewayPort = cloud ? source.GatewayPort : gatewayEnabled.Checked ? int.Parse(gatewayPort.Text) : 4899,
                GatewayFingerprint = cloud ? source.GatewayFingerprint : gatewayEnabled.Checked ? gatewayPinValue : null,
                GatewayUsername = cloud ? source.GatewayUsername : gatewayUser.Text.Trim(),
                GatewayAuthentication = cloud ? source.GatewayAuthentication : gatewayAuth.SelectedIndex == 1 ? "windows" : "zalderen",
                AmtHost = source.AmtHost, AmtPort = source.AmtPort, AmtKvmPort = source.AmtKvmPort,
                AmtUsername = source.AmtUsername, AmtFingerprint = source.AmtFingerprint
            };
        };
        // On failure the exception message is shown and DialogResult stays unset, so the dialog
        // stays open and Computer is unchanged.
        var ok = NativeUi.Button(connect ? "Connect" : "OK", 437, 456, 90, (_, _) =>
        {
            try { Computer = ReadValues(); DialogResult = DialogResult.OK; }
            catch (Exception error) { NativeUi.Error(this, error); }
        });
        var cancel = NativeUi.Button("Cancel", 538, 456, 90, (_, _) => DialogResult = DialogResult.Cancel);
        // The gateway and screen panels were added earlier; together with these, all four panels
        // share one area.
        Controls.AddRange(new Control[] { tree, panel, security, divider, ok, cancel });
        AcceptButton = ok;
        CancelButton = cancel;
        UiText.BindTree(tree);
        // Selecting General last raises AfterSelect, which sets the starting visibility so only
        // the general panel shows.
        tree.SelectedNode = general;
    }
}

/// <summary>
/// Asks for one line of text in a modal dialog; Value reads the box directly, so callers read it
/// after ShowDialog returns.
/// </summary>
public sealed class TextPrompt : Form
{
    private readonly TextBox box; public string Value => box.Text;
    public TextPrompt(string title, string label)
    {
        NativeUi.Setup(this, title, 360, 125);
        Controls.Add(NativeUi.Label(label, 12, 12, 330, 22)); box = NativeUi.TextBox("", 12, 37, 335); Controls.Add(box);
        // OK does no validation, so an empty string is a possible Value.
        var ok = NativeUi.Button("OK", 155, 82, 90, (_, _) => DialogResult = DialogResult.OK);
        var cancel = NativeUi.Button("Cancel", 257, 82, 90, (_, _) => DialogResult = DialogResult.Cancel);
        Controls.Add(ok); Controls.Add(cancel); AcceptButton = ok; CancelButton = cancel;
    }
}
