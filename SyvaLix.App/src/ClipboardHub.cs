namespace SyvaLix.App;

/// <summary>
/// Watches the local clipboard by polling its text on the UI thread (the same on Windows and under
/// Mono) and raises <see cref="TextCopied"/> when it changes.
/// </summary>
internal static class ClipboardHub
{
    static System.Windows.Forms.Timer? _timer;
    static string? _last;

    /// <summary>Yerel panoya yeni metin kopyalandı.</summary>
    public static event Action<string>? TextCopied;

    /// <summary>Must be called on the UI thread; later calls do nothing.</summary>
    public static void Start()
    {
        if (_timer != null) return;
        _last = Read();
        _timer = new System.Windows.Forms.Timer { Interval = 500 };
        _timer.Tick += (_, _) =>
        {
            string? text = Read();
            if (text == null || text == _last) return;
            _last = text;
            TextCopied?.Invoke(text);
        };
        _timer.Start();
    }

    /// <summary>Puts remote text on the clipboard without raising TextCopied for it.</summary>
    public static void SetText(string text)
    {
        if (text.Length == 0) return;
        _last = text;
        // A plain string object is text on Windows as well; Mono's SetText adds a format after
        // which reading another program's text fails, so changes would no longer be seen.
        try { Clipboard.SetDataObject(text); } catch { /* pano meşgul */ }
    }

    static string? Read()
    {
        try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
        catch { return null; }
    }
}
