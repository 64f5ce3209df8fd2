namespace SyvaLix.App;

/// <summary>Uzak bilgisayardan gelen bir dosya/klasör girdisi.</summary>
internal sealed record RemoteEntry(string Name, bool IsDirectory, long Size, DateTime Modified);
