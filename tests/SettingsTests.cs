using SyvaLix.App;
using Xunit;

namespace SyvaLix.Tests;

public class SettingsTests
{
    /// <summary>Points ApplicationData (Mono: XDG_CONFIG_HOME) at a fresh folder for the body.</summary>
    static void InTempConfig(Action body)
    {
        string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!;
        string dir = Path.Combine(Path.GetTempPath(), "syvalix-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        try { body(); }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void SettingsRoundTripKeepsContactPasswordProtectedOnDisk()
    {
        InTempConfig(() =>
        {
            var first = AppSettings.Load();
            Assert.Matches("^[1-9][0-9]{8}$", first.HostId);
            Assert.Equal(10, first.Password.Length);
            first.Relay = "127.0.0.1:5651";
            first.DirectEnabled = true;
            first.Contacts.Add(new Contact { Target = "987654321", Name = "Ofis", Password = "gizli-parola-42", Online = true });
            first.Save();

            Assert.DoesNotContain("gizli-parola-42", File.ReadAllText(AppSettings.FilePath));
            var again = AppSettings.Load();
            Assert.Equal(first.HostId, again.HostId);
            Assert.Equal(first.Password, again.Password);
            Assert.Equal("127.0.0.1:5651", again.Relay);
            Assert.True(again.DirectEnabled);
            var c = Assert.Single(again.Contacts);
            Assert.Equal("gizli-parola-42", c.Password);
            Assert.Null(c.Online);
            Assert.Equal("Ofis", c.ToString());
        });
    }

    [Theory]
    [InlineData("123456789", "123 456 789")]
    [InlineData("1234", "123 4")]
    [InlineData("192.168.1.5:5650", "192.168.1.5:5650")]
    public void FormatIdGroupsDigitsInThrees(string id, string shown) => Assert.Equal(shown, AppSettings.FormatId(id));

    [Fact]
    public void ConnectionLogIsWrittenAndReadBackNewestFirst()
    {
        InTempConfig(() =>
        {
            ConnectionLog.Add("Gelen", "PC\\ali", "127.0.0.1", "Bağlandı");
            ConnectionLog.Add("Giden", "PC\\veli\tx", "111 222 333", "Bitti (00:01:05)");
            var entries = ConnectionLog.Read();
            Assert.Equal(2, entries.Count);
            Assert.Equal(("Giden", "PC\\veli x", "111 222 333", "Bitti (00:01:05)"),
                (entries[0].Direction, entries[0].Who, entries[0].Target, entries[0].Result));
            Assert.Equal("Gelen", entries[1].Direction);
            Assert.Equal("00:01:05", ConnectionLog.Duration(DateTime.Now.AddSeconds(-65)));
        });
    }
}
