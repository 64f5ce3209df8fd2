using System.Collections.Concurrent;
using SyvaLix.Common;

namespace SyvaLix.App;

internal sealed partial class HostSession
{
    private const int ChunkSize = 64 * 1024;
    // Karşıya gönderilen dosyalar: izleyicinin FileResume'unu bekler, FileError ile durur
    private readonly ConcurrentDictionary<int, TaskCompletionSource<long>> _sends = new();
    // Karşıdan gelen dosyalar: parça dosyasına yazılır, FileEnd'de yerine taşınır
    private readonly ConcurrentDictionary<int, (FileStream Fs, string Path, string Part, long Mtime)> _receives = new();

    /// <summary>ListDir, Download, FileResume, FileBegin, FileChunk, FileEnd, FileError, ListTree, MakeDir; false for any other message.</summary>
    private bool HandleFiles(MsgType type, BinaryReader r)
    {
        switch (type)
        {
            case MsgType.ListDir:
            {
                string path = r.ReadString();
                _ = Task.Run(() => ListDir(path));
                return true;
            }
            case MsgType.Download:
            {
                int id = r.ReadInt32();
                string path = r.ReadString();
                _ = Task.Run(() => SendFileAsync(id, path));
                return true;
            }
            case MsgType.FileResume:
            {
                int id = r.ReadInt32();
                long offset = r.ReadInt64();
                if (_sends.TryGetValue(id, out var tcs)) tcs.TrySetResult(offset);
                return true;
            }
            case MsgType.FileBegin:
                BeginReceive(r.ReadInt32(), r.ReadString(), r.ReadInt64(), r.ReadInt64());
                return true;
            case MsgType.FileChunk:
            {
                int id = r.ReadInt32();
                var data = Packet.ReadRest(r);
                if (_receives.TryGetValue(id, out var u))
                {
                    try { u.Fs.Write(data, 0, data.Length); }
                    catch (Exception ex) { FailReceive(id, ex.Message); }
                }
                return true;
            }
            case MsgType.FileEnd:
                EndReceive(r.ReadInt32());
                return true;
            case MsgType.FileError:
            {
                // İzleyici bu aktarımı durdurdu; karşılık gönderilmez
                int id = r.ReadInt32();
                if (_sends.TryRemove(id, out var tcs)) tcs.TrySetCanceled();
                if (_receives.TryRemove(id, out var u)) u.Fs.Dispose();
                return true;
            }
            case MsgType.ListTree:
            {
                int req = r.ReadInt32();
                string path = r.ReadString();
                _ = Task.Run(() => ListTree(req, path));
                return true;
            }
            case MsgType.MakeDir:
            {
                string path = r.ReadString();
                try { Directory.CreateDirectory(path); }
                catch (Exception ex) { Info($"Klasör oluşturulamadı ({path}): {ex.Message}"); }
                return true;
            }
        }
        return false;
    }

    /// <summary>Lists a folder; an empty path lists the ready drives.</summary>
    private void ListDir(string path)
    {
        try
        {
            var entries = path.Length == 0
                ? DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => (d.Name, true, 0L, 0L)).ToList()
                : new DirectoryInfo(path).EnumerateFileSystemInfos()
                    .OrderBy(e => e is FileInfo).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(e => (e.Name, e is DirectoryInfo, e is FileInfo f && f.Exists ? f.Length : 0L, e.LastWriteTime.Ticks))
                    .ToList();
            Post(Packet.Build(MsgType.DirListing, w =>
            {
                w.Write(path);
                w.Write(entries.Count);
                foreach (var (name, dir, size, mtime) in entries)
                {
                    w.Write(name); w.Write(dir); w.Write(size); w.Write(mtime);
                }
            }));
        }
        catch (Exception ex)
        {
            Info($"Klasör açılamadı ({path}): {ex.Message}");
        }
    }

    /// <summary>Every folder and file under <paramref name="path"/>, relative to it.</summary>
    private void ListTree(int req, string path)
    {
        try
        {
            var root = new DirectoryInfo(path);
            if (!root.Exists) throw new DirectoryNotFoundException("Klasör bulunamadı: " + path);
            var opts = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint };
            var entries = root.EnumerateFileSystemInfos("*", opts).ToList();
            Post(Packet.Build(MsgType.TreeListing, w =>
            {
                w.Write(req); w.Write(true); w.Write(root.Name); w.Write(entries.Count);
                foreach (var e in entries)
                {
                    w.Write(Path.GetRelativePath(root.FullName, e.FullName));
                    w.Write(e is DirectoryInfo);
                    w.Write(e is FileInfo f ? f.Length : 0L);
                    w.Write(e.LastWriteTime.Ticks);
                }
            }));
        }
        catch (Exception ex)
        {
            Post(Packet.Build(MsgType.TreeListing, w => { w.Write(req); w.Write(false); w.Write(ex.Message); }));
        }
    }

    /// <summary>Download: FileBegin, wait for the viewer's offset, chunks from there, FileEnd.</summary>
    private async Task SendFileAsync(int id, string path)
    {
        var tcs = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Dosya bulunamadı: " + path);
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, ChunkSize, true);
            long size = fs.Length;
            // Mikrosaniyeye kırpılır: Mono yazma zamanını µs hassasiyetle kurar, izleyicinin
            // "aynı dosya" karşılaştırması (boyut + zaman) ancak böyle tutar
            long mtime = File.GetLastWriteTimeUtc(path).Ticks / 10 * 10;
            _sends[id] = tcs;
            Post(Packet.Build(MsgType.FileBegin, w =>
            {
                w.Write(id); w.Write(Path.GetFileName(path)); w.Write(size); w.Write(mtime);
            }));
            long offset = await tcs.Task.WaitAsync(TimeSpan.FromSeconds(60), Token).ConfigureAwait(false);
            fs.Seek(Math.Clamp(offset, 0, size), SeekOrigin.Begin);
            var buf = new byte[ChunkSize];
            int n;
            while ((n = await fs.ReadAsync(buf, 0, buf.Length, Token).ConfigureAwait(false)) > 0)
            {
                // İzleyici FileError gönderdiyse kayıt silinmiştir
                if (!_sends.ContainsKey(id)) return;
                await SendAsync(Packet.Build(MsgType.FileChunk, w => { w.Write(id); w.Write(buf, 0, n); })).WaitAsync(Token).ConfigureAwait(false);
            }
            if (_sends.TryRemove(id, out _))
                Post(Packet.Build(MsgType.FileEnd, w => w.Write(id)));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (!Token.IsCancellationRequested)
                Post(Packet.Build(MsgType.FileError, w => { w.Write(id); w.Write(ex is TimeoutException ? "İzleyici yanıt vermedi." : ex.Message); }));
        }
        finally
        {
            _sends.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Upload start: opens the part file named as the viewer names its own, so an interrupted upload
    /// of the same file resumes, and answers with the bytes already there.
    /// </summary>
    private void BeginReceive(int id, string path, long total, long mtime)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            string part = $"{path}.{total:x}-{mtime:x}.prpart";
            var fs = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, ChunkSize);
            if (fs.Length > total) fs.SetLength(0); // beklenenden uzun parça geçersiz, baştan başla
            fs.Seek(0, SeekOrigin.End);
            _receives[id] = (fs, path, part, mtime);
            Post(Packet.Build(MsgType.FileResume, w => { w.Write(id); w.Write(fs.Length); }));
        }
        catch (Exception ex)
        {
            Post(Packet.Build(MsgType.FileError, w => { w.Write(id); w.Write(ex.Message); }));
        }
    }

    private void EndReceive(int id)
    {
        if (!_receives.TryRemove(id, out var u)) return;
        try
        {
            u.Fs.Dispose();
            File.Move(u.Part, u.Path, overwrite: true);
            if (u.Mtime > 0) File.SetLastWriteTimeUtc(u.Path, new DateTime(u.Mtime, DateTimeKind.Utc));
        }
        catch (Exception ex)
        {
            Info($"Dosya kaydedilemedi ({Path.GetFileName(u.Path)}): {ex.Message}");
        }
    }

    private void FailReceive(int id, string message)
    {
        if (!_receives.TryRemove(id, out var u)) return;
        u.Fs.Dispose();
        Post(Packet.Build(MsgType.FileError, w => { w.Write(id); w.Write(message); }));
    }

    /// <summary>Closes open transfers when the session ends; part files stay for resuming.</summary>
    private void EndFiles()
    {
        foreach (var id in _sends.Keys)
            if (_sends.TryRemove(id, out var tcs)) tcs.TrySetCanceled();
        foreach (var id in _receives.Keys)
            if (_receives.TryRemove(id, out var u)) u.Fs.Dispose();
    }
}
