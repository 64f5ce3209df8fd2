using System.Diagnostics;
using System.Text;
using SyvaLix.Common;

namespace SyvaLix.App;

internal sealed partial class HostSession
{
    private readonly object _shellLock = new();
    private Process? _shell;
    private StreamWriter? _shellIn;
    // Girdiler sırayla, alım döngüsünü bekletmeden yazılır
    private Task _shellWrites = Task.CompletedTask;

    /// <summary>ShellStart, ShellInput and ShellStop; false for any other message.</summary>
    private bool HandleShell(MsgType type, BinaryReader r)
    {
        switch (type)
        {
            case MsgType.ShellStart:
                StartShell();
                return true;
            case MsgType.ShellInput:
            {
                string line = r.ReadString();
                lock (_shellLock)
                {
                    var w = _shellIn;
                    if (w != null)
                        _shellWrites = _shellWrites.ContinueWith(_ => { try { w.WriteLine(line); } catch { } });
                }
                return true;
            }
            case MsgType.ShellStop:
                EndShell();
                return true;
        }
        return false;
    }

    /// <summary>
    /// Starts %ComSpec% with redirected streams. A start while a shell is running is ignored.
    /// </summary>
    private void StartShell()
    {
        lock (_shellLock)
        {
            if (_shell != null) return;
            string exe = Environment.GetEnvironmentVariable("ComSpec") is { Length: > 0 } c ? c : "cmd.exe";
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            };
            // cmd.exe UTF-8 kod sayfasına geçirilir, Türkçe karakterler bozulmasın
            if (Path.GetFileName(exe).Equals("cmd.exe", StringComparison.OrdinalIgnoreCase))
                psi.Arguments = "/Q /K chcp 65001>nul";
            Process p;
            try { p = Process.Start(psi)!; }
            catch (Exception ex)
            {
                Info("Komut satırı başlatılamadı: " + ex.Message);
                Post(Packet.Build(MsgType.ShellExited));
                return;
            }
            _shell = p;
            _shellIn = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
            _ = Task.WhenAll(Task.Run(() => Pump(p.StandardOutput)), Task.Run(() => Pump(p.StandardError)))
                .ContinueWith(_ =>
                {
                    lock (_shellLock)
                        if (_shell == p) { _shell = null; _shellIn = null; }
                    p.Dispose();
                    Post(Packet.Build(MsgType.ShellExited));
                });
        }
    }

    /// <summary>Sends the stream's text as ShellOutput chunks as it arrives.</summary>
    private void Pump(StreamReader reader)
    {
        var buf = new char[4096];
        int n;
        try
        {
            while ((n = reader.Read(buf, 0, buf.Length)) > 0)
            {
                string text = new(buf, 0, n);
                Post(Packet.Build(MsgType.ShellOutput, w => w.Write(text)));
            }
        }
        catch { }
    }

    /// <summary>Ends the shell process when the session ends.</summary>
    private void EndShell()
    {
        Process? p;
        lock (_shellLock) { p = _shell; _shell = null; _shellIn = null; }
        try { p?.Kill(entireProcessTree: true); } catch { }
    }
}
