namespace SyvaLix.App;

/// <summary>
/// Gelen ve giden bağlantıların günlüğü: ayarların yanındaki connections.log dosyasına satır satır
/// (tarih, yön, kim, hedef, sonuç; sekmeyle ayrılmış) eklenir.
/// </summary>
internal static class ConnectionLog
{
    static readonly object Lock = new();

    public static string FilePath => Path.Combine(AppSettings.Folder, "connections.log");

    public sealed record Entry(DateTime Time, string Direction, string Who, string Target, string Result);

    public static void Add(string direction, string who, string target, string result)
    {
        // Tabs and line breaks inside a field would break the line format.
        static string Clean(string s) => s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        string line = string.Join("\t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            Clean(direction), Clean(who), Clean(target), Clean(result));
        try
        {
            lock (Lock)
            {
                Directory.CreateDirectory(AppSettings.Folder);
                File.AppendAllText(FilePath, line + Environment.NewLine);
            }
        }
        catch { /* günlük yazılamazsa bağlantı yine de sürer */ }
    }

    /// <summary>All entries, newest first.</summary>
    public static List<Entry> Read()
    {
        var list = new List<Entry>();
        string[] lines;
        lock (Lock)
        {
            if (!File.Exists(FilePath)) return list;
            lines = File.ReadAllLines(FilePath);
        }
        foreach (var line in lines)
        {
            var f = line.Split('\t');
            if (f.Length == 5 && DateTime.TryParse(f[0], out var time))
                list.Add(new Entry(time, f[1], f[2], f[3], f[4]));
        }
        list.Reverse();
        return list;
    }

    /// <summary>Time since <paramref name="since"/> as "hh:mm:ss".</summary>
    public static string Duration(DateTime since)
    {
        var d = DateTime.Now - since;
        if (d < TimeSpan.Zero) d = TimeSpan.Zero;
        return $"{(int)d.TotalHours:00}:{d.Minutes:00}:{d.Seconds:00}";
    }
}
