/*
 * Lets the user pick one remote power or session operation and sends it as a "power" request
 * carrying the chosen mode string. Execute asks for confirmation first, and the form closes only
 * after the request succeeds.
 */
using System;
using System.Linq;
using VelteTix.Shared.Localization;

namespace VelteTix.Viewer;

public sealed class PowerForm : Form {
	public PowerForm(RemoteClient client,Computer computer,bool owns=true) {
		NativeUi.Setup(this,UiText.F("Shutdown — {0}",computer.Name),410,305,true);
		Controls.Add(NativeUi.Label(UiText.F("Choose an operation on {0}:",computer.Host),15,15,380,22));
		var options=new (string Text,string Mode)[]{("Shutdown computer","shutdown"),("Restart computer","restart"),("Log off console user","logoff"),("Lock console desktop","lock"),("Cancel pending shutdown / restart","cancel")};
		// Starts as "shutdown" to match the first option, which is pre-checked.
		string action="shutdown";
		// Each radio captures its own entry copy. Because CheckedChanged also fires when a radio
		// is unchecked, only the radio that became checked writes its mode.
		for(int i=0;i<options.Length;i++) { var entry=options[i]; var radio=new RadioButton{Text=entry.Text,Checked=i==0,Bounds=new Rectangle(25,49+i*31,365,24)}; radio.CheckedChanged+=(_,_)=>{ if(radio.Checked) action=entry.Mode; }; Controls.Add(radio); }
		Controls.Add(NativeUi.Label("Shutdown/restart close user sessions after 30 seconds.",15,218,380,22));
		var execute=NativeUi.Button("Execute",202,260,95,async(_,_)=>{
			// The action variable only ever holds one of the listed modes, so First always finds
			// its label. The 30-second warning is added only for shutdown and restart.
			if(UiText.Message(this,UiText.F("Perform '{0}' on {1}?",UiText.T(options.First(o=>o.Mode==action).Text),computer.Host)+(action is "shutdown" or "restart"?UiText.T("\n\nUser sessions and applications will close after 30 seconds. Unsaved work may be lost. Use Cancel pending shutdown / restart to abort."):""),"Confirm remote operation",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1)!=DialogResult.Yes) return;
			try { await client.RequestAsync("power",new{mode=action}); UiText.Message(this,"The remote computer accepted the operation.","VelteTix",MessageBoxButtons.OK,MessageBoxIcon.Information); Close(); }
			catch(Exception ex){ NativeUi.Error(this,ex); }});
		var cancel=NativeUi.Button("Cancel",305,260,90,(_,_)=>Close());
		Controls.Add(execute); Controls.Add(cancel); CancelButton=cancel;
		// When owns is true, closing the form disposes the client.
		FormClosed+=async(_,_)=>{ if(owns) await client.DisposeAsync(); };
	}
}
