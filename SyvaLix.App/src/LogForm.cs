namespace SyvaLix.App;

/// <summary>Lists the connection log, newest first.</summary>
internal sealed class LogForm : PrForm
{
    public LogForm()
    {
        Dialog("Bağlantı günlüğü", 760, 440);
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(420, 240);
        var list = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            BorderStyle = BorderStyle.None,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            OwnerDraw = true,
        };
        foreach (var (name, width) in new[] { ("Tarih", 140), ("Yön", 70), ("Kim", 170), ("Hedef", 150), ("Sonuç", 196) })
            list.Columns.Add(name, width);
        foreach (var e in ConnectionLog.Read())
            list.Items.Add(new ListViewItem([e.Time.ToString("dd.MM.yyyy HH:mm:ss"), e.Direction, e.Who, e.Target, e.Result]));
        // Başlıklar koyu çizilir; satırlar varsayılan çizimle
        list.DrawColumnHeader += (_, e) =>
        {
            using (var b = new SolidBrush(Theme.Yuzey)) e.Graphics.FillRectangle(b, e.Bounds);
            TextRenderer.DrawText(e.Graphics, e.Header.Text, Theme.Kalin, Rectangle.Inflate(e.Bounds, -3, 0), Theme.Ikincil,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        };
        list.DrawItem += (_, e) => e.DrawDefault = true;
        list.DrawSubItem += (_, e) => e.DrawDefault = true;
        Theme.DarkScrollbars(list);
        var close = new PrButton("Kapat", PrButtonKind.Secondary) { DialogResult = DialogResult.Cancel, Bounds = new Rectangle(660, 394, 86, 34), Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
        Controls.Add(new FieldBox(list) { Bounds = new Rectangle(14, 14, 732, 366), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right });
        Controls.Add(close);
        CancelButton = close;
    }
}
