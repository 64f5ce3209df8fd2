using SyvaLix.App;
using Xunit;

namespace SyvaLix.Tests;

public class TransferTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    /// <summary>Runs <paramref name="body"/> with a started viewer session on a loopback host and a fresh temp folder.</summary>
    private static async Task WithSession(Func<ViewerSession, string, Task> body)
    {
        var (host, target) = HostTests.StartHost(_ => Task.FromResult(true));
        string dir = Path.Combine(Path.GetTempPath(), "syvalix-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var session = await HostTests.ConnectAsync(target);
        try
        {
            session.Start();
            await body(session, dir);
        }
        finally
        {
            session.Dispose();
            host.Stop();
            Directory.Delete(dir, true);
        }
    }

    private static byte[] Bytes(int n, byte seed) => Enumerable.Range(0, n).Select(i => (byte)(i * 7 + seed)).ToArray();

    private static Task<string?> Completed(ViewerSession s, string name)
    {
        var tcs = new TaskCompletionSource<string?>();
        s.TransferCompleted += (n, err) => { if (n == name) tcs.TrySetResult(err); };
        return tcs.Task.WaitAsync(Wait);
    }

    private static Task<IReadOnlyList<RemoteEntry>> List(ViewerSession s, string path)
    {
        var tcs = new TaskCompletionSource<IReadOnlyList<RemoteEntry>>();
        s.DirectoryListed += (p, e) => { if (p == path) tcs.TrySetResult(e); };
        s.ListDirectory(path);
        return tcs.Task.WaitAsync(Wait);
    }

    private static async Task Idle(ViewerSession s)
    {
        for (int i = 0; i < 200 && s.PendingTransfers > 0; i++) await Task.Delay(100);
        Assert.Equal(0, s.PendingTransfers);
    }

    [Fact]
    public Task DownloadResumesFromPartFile() => WithSession(async (s, dir) =>
    {
        var data = Bytes(300_000, 1);
        string remote = Path.Combine(dir, "uzak.bin"), local = Path.Combine(dir, "yerel", "uzak.bin");
        File.WriteAllBytes(remote, data);
        long mtime = File.GetLastWriteTimeUtc(remote).Ticks / 10 * 10;
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        // Parça farklı baytlarla dolu: sonuç yalnızca kalan kısmın indirildiğini gösterir
        File.WriteAllBytes($"{local}.{data.Length:x}-{mtime:x}.prpart", new byte[100_000]);

        var done = Completed(s, "uzak.bin");
        await s.DownloadAsync(remote, local);
        Assert.Null(await done);
        Assert.Equal(new byte[100_000].Concat(data.Skip(100_000)), File.ReadAllBytes(local));
        Assert.Equal(mtime, File.GetLastWriteTimeUtc(local).Ticks);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(local)!));
    });

    [Fact]
    public Task UploadFolderResumesFromHostPartFile() => WithSession(async (s, dir) =>
    {
        string src = Path.Combine(dir, "kaynak"), dest = Path.Combine(dir, "hedef");
        Directory.CreateDirectory(Path.Combine(src, "bos"));
        Directory.CreateDirectory(dest);
        var data = Bytes(200_000, 3);
        string file = Path.Combine(src, "a.bin");
        File.WriteAllBytes(file, data);
        long mtime = File.GetLastWriteTimeUtc(file).Ticks;
        string target = Path.Combine(dest, "kaynak", "a.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.WriteAllBytes($"{target}.{data.Length:x}-{mtime:x}.prpart", new byte[70_000]);

        var done = Completed(s, "a.bin");
        await s.UploadPathsAsync([src], dest);
        Assert.Null(await done);
        // Ekranın yaptığı gibi: yüklemeden sonra liste istenir, host FileEnd'i ondan önce işler
        Assert.Contains(await List(s, Path.GetDirectoryName(target)!), e => e.Name == "a.bin");
        Assert.Equal(new byte[70_000].Concat(data.Skip(70_000)), File.ReadAllBytes(target));
        Assert.Equal(mtime / 10, File.GetLastWriteTimeUtc(target).Ticks / 10);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(target)!));
        Assert.True(Directory.Exists(Path.Combine(dest, "kaynak", "bos")));
    });

    [Fact]
    public Task ListingAndFolderDownloadCopyTheTree() => WithSession(async (s, dir) =>
    {
        string remote = Path.Combine(dir, "agac");
        Directory.CreateDirectory(Path.Combine(remote, "alt", "bos"));
        File.WriteAllText(Path.Combine(remote, "kok.txt"), "kök");
        File.WriteAllText(Path.Combine(remote, "alt", "ic.txt"), "iç");

        var entries = await List(s, remote);
        Assert.Equal(["alt", "kok.txt"], entries.Select(e => e.Name));
        Assert.True(entries[0].IsDirectory);
        Assert.Equal(File.GetLastWriteTime(Path.Combine(remote, "kok.txt")), entries[1].Modified);

        string local = Path.Combine(dir, "indirilen");
        s.DownloadFolder(remote, local);
        await Idle(s);
        Assert.Equal("kök", File.ReadAllText(Path.Combine(local, "agac", "kok.txt")));
        Assert.Equal("iç", File.ReadAllText(Path.Combine(local, "agac", "alt", "ic.txt")));
        Assert.True(Directory.Exists(Path.Combine(local, "agac", "alt", "bos")));
    });

    [Fact]
    public Task MissingRemoteFileCompletesWithError() => WithSession(async (s, dir) =>
    {
        var done = Completed(s, "yok.txt");
        await s.DownloadAsync(Path.Combine(dir, "yok.txt"), Path.Combine(dir, "l", "yok.txt"));
        Assert.Contains("yok.txt", await done);
        Assert.Empty(Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
    });

    [Fact]
    public Task ShellRunsCommandsAndReportsExit() => WithSession(async (s, _) =>
    {
        Environment.SetEnvironmentVariable("ComSpec", "/bin/sh");
        var output = new System.Text.StringBuilder();
        var seen = new TaskCompletionSource<bool>();
        var exited = new TaskCompletionSource<bool>();
        s.ShellOutput += t => { lock (output) if (output.Append(t).ToString().Contains("merhaba-42")) seen.TrySetResult(true); };
        s.ShellExited += () => exited.TrySetResult(true);
        s.StartShell();
        s.SendShellInput("echo merhaba-$((40+2))");
        await seen.Task.WaitAsync(Wait);
        s.SendShellInput("exit");
        await exited.Task.WaitAsync(Wait);
    });
}
