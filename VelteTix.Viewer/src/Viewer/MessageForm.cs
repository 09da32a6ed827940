/*
 * Sends one free-text message of up to 4000 characters to the remote user as a "message" request.
 * The form closes on success and stays open with an error dialog on failure.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using VelteTix.Shared.Localization;

namespace VelteTix.Viewer;

public sealed class MessageForm : Form {
	public MessageForm(RemoteClient client,Computer computer,bool owns=true) {
		NativeUi.Setup(this,UiText.F("Send Message — {0}",computer.Name),520,320,true);
		Controls.Add(NativeUi.Label(UiText.F("Message for the user at {0}:",computer.Host),15,15,490,22));
		var text=new TextBox{Multiline=true,ScrollBars=ScrollBars.Vertical,MaxLength=4000,Bounds=new Rectangle(15,45,490,210)};
		UiText.MarkLocalizedProse(text);
		Controls.Add(text);
		var send=NativeUi.Button("Send",312,275,90,async(_,_)=>{
			try{ await client.RequestAsync("message",new{text=text.Text}); Close(); }
			catch(Exception ex){ NativeUi.Error(this,ex); }});
		var cancel=NativeUi.Button("Cancel",415,275,90,(_,_)=>Close());
		Controls.Add(send); Controls.Add(cancel); CancelButton=cancel;
		// When owns is true, closing the form disposes the client. Callers that share the client
		// pass false.
		FormClosed+=async(_,_)=>{ if(owns) await client.DisposeAsync(); };
	}
}
