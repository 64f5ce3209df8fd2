namespace SyvaLix.App;

/// <summary>Uzak bilgisayarın komut satırı: çıktı bölmesi ve komut satırı girişi.</summary>
internal sealed class ShellForm : PrForm
{
    private readonly ViewerSession _session;
    private readonly TextBox _output = new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, MaxLength = 0,
        BackColor = Color.FromArgb(12, 12, 12), ForeColor = Color.Gainsboro, BorderStyle = BorderStyle.None,
        Font = new Font(FontFamily.GenericMonospace, 10f),
    };
    private readonly TextBox _input = new() { Font = new Font(FontFamily.GenericMonospace, 10f) };

    public ShellForm(ViewerSession session)
    {
        _session = session;
        Text = $"Komut Satırı - {session.MachineName}";
        Size = new Size(860, 540);
        StartPosition = FormStartPosition.CenterParent;

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8) };
        bottom.Controls.Add(new FieldBox(_input) { Dock = DockStyle.Fill });
        Controls.Add(_output);
        Controls.Add(bottom);
        Theme.DarkScrollbars(_output);

        _input.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            _session.SendShellInput(_input.Text);
            _input.Clear();
        };
        _session.ShellOutput += OnOutput;
        _session.ShellExited += OnExited;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _session.StartShell();
        _input.Focus();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _session.ShellOutput -= OnOutput;
        _session.ShellExited -= OnExited;
        _session.StopShell();
        base.OnFormClosed(e);
    }

    private void OnOutput(string text) => OnUi(() => _output.AppendText(text.Replace("\r\n", "\n").Replace("\n", "\r\n")));

    private void OnExited() => OnUi(() => _output.AppendText("\r\n[Komut satırı kapandı]\r\n"));

    /// <summary>Olaylar ağ iş parçacığından gelir; pencere kapanmışsa bırakılır.</summary>
    private void OnUi(Action action)
    {
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }
}
