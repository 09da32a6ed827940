/*
 * A text chat window over a RemoteClient. It sends "chat" messages with a text payload and appends
 * incoming "chat" events to a read-only history. It subscribes to the client's events on
 * construction and unsubscribes on close. It disposes the client only when owns is true.
 */
using System.Text.Json;
using VelteTix.Shared.Localization;

namespace VelteTix.Viewer;

public sealed class ChatForm : Form
{
	readonly RemoteClient client;
	readonly TextBox history, input;
	bool closed;
	public ChatForm(RemoteClient client, Computer computer, bool owns)
	{
		this.client = client;
		NativeUi.Setup(this, UiText.F("{0} — Text Chat — VelteTix", computer.Name), 640, 430, false);
		UiText.BindText(this, () => UiText.F("{0} — Text Chat — VelteTix", computer.Name));
		history = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White }; UiText.MarkLocalizedProse(history);
		var send = new Button { Text = "Send", Dock = DockStyle.Right, Width = 90 };
		input = new TextBox { Dock = DockStyle.Fill, MaxLength = 4000 }; UiText.MarkLocalizedProse(input);
		var bar = new Panel { Dock = DockStyle.Bottom, Height = 45, Padding = new Padding(7) };
		bar.Controls.Add(input); bar.Controls.Add(send);
		Controls.Add(history); Controls.Add(bar);
		// Enter sends. SuppressKeyPress keeps the key from reaching the text box.
		send.Click += async (_, _) => await Send(); input.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await Send(); } };
		history.AppendText(UiText.T("Connected to ") + computer.Endpoint + UiText.T(". TLS encrypted.") + Environment.NewLine);
		client.Event += OnEvent;
		FormClosed += async (_, _) => { closed = true; client.Event -= OnEvent; if (owns) await client.DisposeAsync(); };
	}

	async Task Send()
	{
		string text = input.Text.Trim();
		if (text.Length == 0)
			return;
		// The local echo and clearing of the input happen only after the send succeeds. On failure
		// the text stays in the box for a retry.
		try { await client.SendAsync("chat", new { text }); history.AppendText(UiText.F("You: {0}", text) + Environment.NewLine); input.Clear(); }
		catch (Exception error) { NativeUi.Error(this, error); }
	}

	void OnEvent(Message message)
	{
		// Events after close are dropped, and other message types are ignored.
		if (closed || message.Type != "chat")
			return;
		string text = message.Data.GetProperty("text").GetString() ?? "";
		// BeginInvoke marshals to the UI thread. It throws InvalidOperationException once the
		// window handle is gone, which is ignored here.
		try { BeginInvoke(() => history.AppendText(text + Environment.NewLine)); }
		catch (InvalidOperationException) { }
	}
}
