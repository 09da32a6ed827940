/*
 * Builds a dialog that edits a computer's AMT firmware connection settings and runs firmware
 * operations with them. Every action first calls the local Save function, which checks the host,
 * ports and fingerprint, copies them onto the Computer and calls the save callback; the action
 * runs only if Save returns true. The password is read from its box for each operation, is not
 * written to the Computer by this form, and is cleared when the form closes. The KVM and storage
 * windows open modeless and are passed to registerSession, when one is given, together with the
 * computer name and a title.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelteTix.Shared.Localization;

namespace VelteTix.Viewer;

public sealed class AmtForm : Form {
	public AmtForm(Computer computer,Action save,Action<Form,string,string>? registerSession=null) {
		NativeUi.Setup(this,computer.Name + " — Intel AMT",590,470,true);
		Controls.Add(NativeUi.Label("Intel AMT firmware connection (requires provisioned vPro hardware)",15,15,560,22));
		Controls.Add(NativeUi.Label("AMT host:",15,57,110,22));
		// An empty AmtHost falls back to the computer's ordinary host, so a first visit starts
		// with a usable address.
		var host=NativeUi.TextBox(computer.AmtHost.Length==0?computer.Host:computer.AmtHost,135,54,435,false);
		Controls.Add(host);
		Controls.Add(NativeUi.Label("HTTPS port:",15,100,110,22));
		var port=NativeUi.TextBox(computer.AmtPort.ToString(),135,97,105,false);
		Controls.Add(port);
		Controls.Add(NativeUi.Label("KVM TLS port:",300,100,120,22));
		var kvmPort=NativeUi.TextBox(computer.AmtKvmPort.ToString(),430,97,140,false);
		Controls.Add(kvmPort);
		Controls.Add(NativeUi.Label("User name:",15,143,110,22));
		var user=NativeUi.TextBox(computer.AmtUsername,135,140,435,false);
		Controls.Add(user);
		Controls.Add(NativeUi.Label("Password:",15,186,110,22));
		var password=NativeUi.TextBox("",135,183,435,true);
		Controls.Add(password);
		Controls.Add(NativeUi.Label("Firmware SHA-256 certificate fingerprint:",15,230,550,22));
		// The box is multiline so that a pasted fingerprint that wraps still fits. Save removes
		// spaces, colons and line breaks before checking it.
		var pin=NativeUi.TextBox(computer.AmtFingerprint,15,255,555,false); pin.Multiline=true; pin.Height=45;
		Controls.Add(pin);
		var status=NativeUi.Label("Uses the firmware certificate, independently of ZALDEREN Server. Firmware user-consent rules remain in effect.",15,314,550,43);
		Controls.Add(status);
		// Save reports a failure in an error dialog and returns false instead of throwing, so each
		// button handler only has to return when it fails.
		bool Save() { try {
			// CheckHostName returns Unknown for blank or malformed text. Both ports must parse and
			// fall within 1–65535, so "0" or "70000" is rejected here.
			if(Uri.CheckHostName(host.Text.Trim())==UriHostNameType.Unknown || !int.TryParse(port.Text,out var configured) || configured is < 1 or > 65535 || !int.TryParse(kvmPort.Text,out var kvmConfigured) || kvmConfigured is < 1 or > 65535) throw new ArgumentException("Enter valid firmware host and ports.");
			// AMT's SHA-256 fingerprint is canonically 32 hexadecimal bytes; rejecting other lengths prevents storing a pin that can never match.
			var fingerprintText=pin.Text.Replace(" ","").Replace(":","").Replace("\r","").Replace("\n",""); if(fingerprintText.Length!=64||!fingerprintText.All(Uri.IsHexDigit)) throw new ArgumentException("Enter the firmware's complete SHA-256 certificate fingerprint.");
			// Nothing is assigned until every check has passed, so a rejected entry leaves the
			// Computer unchanged. For example, "AB:CD:…" with 32 colon-separated pairs is stored
			// as 64 bare hex characters.
			computer.AmtHost=host.Text.Trim(); computer.AmtPort=configured; computer.AmtKvmPort=kvmConfigured;
			computer.AmtFingerprint=fingerprintText; computer.AmtUsername=user.Text.Trim(); save(); return true; }
			catch(Exception ex) { NativeUi.Error(this,ex); return false; }}
		// Power saves and asks for confirmation before it connects. Each call creates and disposes
		// its own AmtManagement, and failures go to the status label rather than to a dialog.
		async Task Power(int state) {
			if(!Save() || UiText.Message(this,UiText.F("Send this hardware power command to {0}?",computer.AmtHost),"Confirm Intel AMT operation",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1)!=DialogResult.Yes) return;
			try { using var management=new AmtManagement(computer.AmtHost,computer.AmtPort,computer.AmtFingerprint,computer.AmtUsername,password.Text); await management.PowerAsync(state); status.Text="The firmware accepted the power operation."; }
			catch(Exception ex) { status.Text=UiText.T(ex.Message); }
		}
		// Each power button passes its own state code to Power unchanged.
		Controls.Add(NativeUi.Button("Power on",15,370,100,async(_,_)=>await Power(2)));
		Controls.Add(NativeUi.Button("Power off",123,370,100,async(_,_)=>await Power(8)));
		Controls.Add(NativeUi.Button("Reset",231,370,90,async(_,_)=>await Power(10)));
		// Unlike the power buttons, this one asks for no confirmation and does not reset the
		// machine; it only selects BIOS setup for the next boot.
		Controls.Add(NativeUi.Button("BIOS next boot",329,370,130,async(_,_)=>{ if(!Save())return; try{using var management=new AmtManagement(computer.AmtHost,computer.AmtPort,computer.AmtFingerprint,computer.AmtUsername,password.Text);await management.BootBiosAsync(); status.Text="BIOS setup selected for the next boot. Reset separately when ready."; }catch(Exception ex){status.Text=UiText.T(ex.Message);} }));
		// The KVM form is registered and shown before Connect is awaited, so the window is already
		// visible while the connection is made. Failures here use an error dialog instead of the
		// status label.
		Controls.Add(NativeUi.Button("Open KVM",15,420,100,async(_,_)=>{ if(!Save())return; try { var kvm=new AmtKvmForm(computer,password.Text); registerSession?.Invoke(kvm,computer.Name,"Intel AMT KVM"); kvm.Show(); await kvm.Connect(); } catch(Exception ex){ NativeUi.Error(this,ex); }}));
		Controls.Add(NativeUi.Button("Information",123,420,100,async(_,_)=>{ if(!Save())return; try{using var management=new AmtManagement(computer.AmtHost,computer.AmtPort,computer.AmtFingerprint,computer.AmtUsername,password.Text);UiText.Message(this,await management.InformationAsync(),"Intel AMT system information",MessageBoxButtons.OK,MessageBoxIcon.Information,MessageBoxDefaultButton.Button1);}catch(Exception ex){status.Text=UiText.T(ex.Message);} }));
		Controls.Add(NativeUi.Button("Boot image...",231,420,90,(_,_)=>{ if(!Save())return; var storage=new AmtStorageForm(computer,password.Text); registerSession?.Invoke(storage,computer.Name,"Intel AMT storage"); storage.Show(); }));
		// Saving here leaves the password box untouched; only the validated settings are kept.
		Controls.Add(NativeUi.Button("Save settings",329,420,130,(_,_)=>{ if(Save()) status.Text="Firmware settings saved. The password is not stored."; }));
		var close=NativeUi.Button("Close",478,420,92,(_,_)=>Close());
		Controls.Add(close); CancelButton=close;
		// The password is wiped when the form closes, after any form that was opened has already
		// received its copy.
		FormClosed+=(_,_)=>password.Clear();
	}
}
