using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyvaLix.App;

/// <summary>
/// Settings kept as JSON in a SYVALIX folder under ApplicationData, or under
/// CommonApplicationData when <see cref="MachineWide"/> is set (service and agent).
/// </summary>
internal sealed class AppSettings
{
    /// <summary>Set before the first Load by the service and the agent.</summary>
    public static bool MachineWide { get; set; }

    public static string Folder => Path.Combine(Environment.GetFolderPath(MachineWide
        ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData), "SYVALIX");

    public static string FilePath => Path.Combine(Folder, "settings.json");

    public string HostId { get; set; } = "";
    public string Password { get; set; } = "";
    public string LastRemote { get; set; } = "";
    public bool ShareOnStartup { get; set; }
    /// <summary>Relay sunucusu, "host[:port]".</summary>
    public string Relay { get; set; } = "";
    public string RelayKey { get; set; } = "";
    public bool DirectEnabled { get; set; }
    public int DirectPort { get; set; } = 5650;
    public bool P2PEnabled { get; set; } = true;
    public List<Contact> Contacts { get; set; } = [];

    /// <summary>The key sent to the relay: what was typed, without surrounding spaces.</summary>
    [JsonIgnore]
    public string RelayKeyEffective => RelayKey.Trim();

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Reads the settings file. On first run (or when the file is unreadable) a random 9-digit ID
    /// and a new password are made and saved.
    /// </summary>
    public static AppSettings Load()
    {
        AppSettings? s = null;
        try
        {
            if (File.Exists(FilePath))
                s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json);
        }
        catch { /* bozuk dosya: yeniden oluşturulur */ }
        s ??= new AppSettings();
        if (s.HostId.Length == 0 || s.Password.Length == 0)
        {
            if (s.HostId.Length == 0)
                s.HostId = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
            if (s.Password.Length == 0)
                s.Password = GeneratePassword(10);
            s.Save();
        }
        return s;
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        // Written to a temporary file first so that a crash mid-write never leaves half a file.
        string tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// <summary>"123456789" → "123 456 789"; anything that is not all digits stays as it is.</summary>
    public static string FormatId(string id)
    {
        if (id.Length == 0 || !id.All(char.IsDigit)) return id;
        var sb = new StringBuilder();
        for (int i = 0; i < id.Length; i++)
        {
            if (i > 0 && i % 3 == 0) sb.Append(' ');
            sb.Append(id[i]);
        }
        return sb.ToString();
    }

    /// <summary>Letters and digits that cannot be mistaken for one another (no 0/O, 1/l/I).</summary>
    public static string GeneratePassword(int length)
    {
        const string chars = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var sb = new StringBuilder(length);
        for (int i = 0; i < length; i++)
            sb.Append(chars[RandomNumberGenerator.GetInt32(chars.Length)]);
        return sb.ToString();
    }
}

/// <summary>Defterdeki bir bilgisayar.</summary>
internal sealed class Contact
{
    public string Target { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>Never written to the file: only <see cref="ProtectedPassword"/> is.</summary>
    [JsonIgnore]
    public string Password { get; set; } = "";

    /// <summary>The password protected with DPAPI for the current user, in base64.</summary>
    public string ProtectedPassword
    {
        get => Password.Length == 0 ? "" : Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(Password), null, DataProtectionScope.CurrentUser));
        set
        {
            // Another user's or another machine's blob cannot be opened; the password is then
            // asked again as if none were saved.
            try
            {
                Password = string.IsNullOrEmpty(value) ? "" : Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { Password = ""; }
        }
    }

    /// <summary>Relay'den gelen çevrimiçi durumu; null bilinmiyor. Kaydedilmez.</summary>
    [JsonIgnore]
    public bool? Online { get; set; }

    public override string ToString() => Name.Length > 0 ? Name : AppSettings.FormatId(Target);
}
