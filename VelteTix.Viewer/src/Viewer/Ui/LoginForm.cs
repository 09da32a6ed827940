using VelteTix.Shared.Localization;
namespace VelteTix.Viewer.Ui;
public sealed class LoginForm : Form
{
    private readonly CheckBox current = new();
    private readonly TextBox username;
    private readonly TextBox password;
    public bool CurrentCredentials => current.Checked;
    public string Username => username.Text;
    public string Password => password.Text;
    public void ClearPassword() => password.Clear();
    public LoginForm(Computer c)
    {
        NativeUi.Setup(this, UiText.F("{0}: {1}", UiText.T(c.Authentication == "windows" ? "Windows Security" : "ZALDEREN Security"), c.Host), 390, 225);
        Controls.Add(NativeUi.Label("User name:", 14, 18, 95, 22)); username = NativeUi.TextBox(c.Username, 112, 15, 235); Controls.Add(username);
        Controls.Add(NativeUi.Label("Password:", 14, 56, 95, 22)); password = NativeUi.TextBox("", 112, 53, 235, true); Controls.Add(password);
        current.Text = "Use my current Windows credentials"; current.Bounds = new Rectangle(14, 94, 360, 25);
        current.Checked = c.Authentication == "windows" && c.UseCurrentWindowsCredentials; current.Visible = c.Authentication == "windows";
        current.CheckedChanged += (_, _) => username.Enabled = password.Enabled = !current.Checked;
        username.Enabled = password.Enabled = !current.Checked;
        Controls.Add(current);
        Controls.Add(NativeUi.Label("Server: " + c.Endpoint, 14, 132, 360, 22));
        var ok = NativeUi.Button("OK", 178, 180, 90, (_, _) => { if (password.Text.Length > 0 || (c.Authentication == "windows" && current.Checked)) DialogResult = DialogResult.OK; });
        var cancel = NativeUi.Button("Cancel", 277, 180, 90, (_, _) => DialogResult = DialogResult.Cancel);
        Controls.Add(ok); Controls.Add(cancel); AcceptButton = ok; CancelButton = cancel;
        Shown += (_, _) => password.Focus();
    }
}
