namespace SyvaLix.App;

/// <summary>Chat with one remote side: the history above, the input line and "Gönder" below.</summary>
internal sealed class ChatForm : PrForm
{
    private readonly TextBox _history = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly TextBox _input = new();

    /// <summary>Raised with each message the user sends.</summary>
    public event Action<string>? MessageEntered;

    public ChatForm(string remoteName)
    {
        Text = $"Sohbet - {remoteName}";
        ClientSize = new Size(420, 460);
        MinimumSize = new Size(320, 260);
        var send = new PrButton("Gönder", PrButtonKind.Primary) { Bounds = new Rectangle(318, 410, 90, 38), Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
        Controls.Add(new FieldBox(_history) { Bounds = new Rectangle(12, 12, 396, 386), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right });
        Controls.Add(new FieldBox(_input) { Bounds = new Rectangle(12, 410, 298, 38), Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom });
        Controls.Add(send);
        // Enter gönderir
        AcceptButton = send;
        ActiveControl = _input;
        Theme.DarkScrollbars(_history);
        send.Click += (_, _) =>
        {
            string text = _input.Text.Trim();
            if (text.Length == 0) return;
            _input.Clear();
            Append("Siz", text);
            MessageEntered?.Invoke(text);
        };
    }

    /// <summary>Adds "[time] who: text" to the history. UI thread only.</summary>
    public void Append(string who, string text)
    {
        if (_history.TextLength > 0) _history.AppendText(Environment.NewLine);
        _history.AppendText($"[{DateTime.Now:HH:mm}] {who}: {text}");
    }
}
