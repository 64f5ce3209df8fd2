namespace SyvaLix.App;

/// <summary>Edits the relay, direct connection, P2P and startup settings; "Kaydet" saves them.</summary>
internal sealed class SettingsForm : PrForm
{
    public SettingsForm(AppSettings settings)
    {
        Dialog("Ayarlar", 460, 340);
        var relay = new TextBox { Text = settings.Relay };
        var key = new TextBox { Text = settings.RelayKey };
        var port = new TextBox { Text = settings.DirectPort.ToString() };
        CheckBox Check(string text, bool value, int y) => new() { Text = text, Checked = value, Location = new Point(16, y), AutoSize = true };
        var direct = Check("Yerel ağdan doğrudan bağlantılara izin ver", settings.DirectEnabled, 152);
        var p2p = Check("Mümkünse doğrudan (P2P) bağlantıya geç", settings.P2PEnabled, 226);
        var share = Check("Tepsiden başlarken paylaşımı da başlat", settings.ShareOnStartup, 254);
        var ok = new PrButton("Kaydet", PrButtonKind.Primary) { Bounds = new Rectangle(254, 294, 96, 34) };
        var cancel = new PrButton("İptal", PrButtonKind.Secondary) { DialogResult = DialogResult.Cancel, Bounds = new Rectangle(358, 294, 86, 34) };
        Controls.AddRange([
            Ui.Caption("Relay sunucusu (adres[:port])", 16, 14),
            new FieldBox(relay) { Bounds = new Rectangle(16, 34, 428, 34) },
            Ui.Caption("Relay anahtarı (sunucu istiyorsa)", 16, 80),
            new FieldBox(key) { Bounds = new Rectangle(16, 100, 428, 34) },
            direct,
            Ui.Caption("Port", 36, 188),
            new FieldBox(port) { Bounds = new Rectangle(76, 180, 90, 32) },
            p2p, share, ok, cancel]);
        AcceptButton = ok;
        CancelButton = cancel;
        ok.Click += (_, _) =>
        {
            if (!int.TryParse(port.Text.Trim(), out int p) || p is < 1 or > 65535)
            {
                MessageBox.Show(this, "Port 1 ile 65535 arasında bir sayı olmalı.", "SYVALIX", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                port.Focus();
                return;
            }
            settings.Relay = relay.Text.Trim();
            settings.RelayKey = key.Text;
            settings.DirectEnabled = direct.Checked;
            settings.DirectPort = p;
            settings.P2PEnabled = p2p.Checked;
            settings.ShareOnStartup = share.Checked;
            settings.Save();
            DialogResult = DialogResult.OK;
        };
    }
}
