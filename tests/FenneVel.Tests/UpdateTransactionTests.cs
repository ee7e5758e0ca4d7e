using System.IO.Compression;
using System.Text.Json;
using FenneVel.Deployment;
using FenneVel.Setup;

namespace FenneVel.Tests;

public sealed class UpdateTransactionTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("fennevel-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    static ZipArchive Package(params (string Name, string Text)[] entries)
    {
        var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        stream.Position = 0;
        return new ZipArchive(stream);
    }

    // Installs as the installer does: the package's program files and a manifest that lists them.
    static Action Install(string target, ZipArchive archive) => () =>
    {
        var files = archive.Entries.Where(e => e.Name != "" && !ApplicationData.IsDataFile(e.FullName)).ToArray();
        foreach (var entry in files)
        {
            var path = Path.Combine(target, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            entry.ExtractToFile(path, true);
        }
        File.WriteAllText(Path.Combine(target, "installation-manifest.json"),
            JsonSerializer.Serialize(new { Files = files.Select(e => e.FullName) }));
    };

    void Write(string relative, string text)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    string Read(string relative) => File.ReadAllText(Path.Combine(root, relative));

    [Fact]
    public void Apply_ReplacesProgramFilesAndLeavesDataFiles()
    {
        using (var first = Package(("FenneVel.exe", "v1"), ("lib/old.dll", "old")))
            UpdateTransaction.Apply(root, first, Install(root, first));
        Write("data/preferences.json", "mine");
        using var second = Package(("FenneVel.exe", "v2"), ("data/preferences.json", "theirs"));

        UpdateTransaction.Apply(root, second, Install(root, second));

        Assert.Equal("v2", Read("FenneVel.exe"));
        Assert.False(File.Exists(Path.Combine(root, "lib/old.dll")));
        Assert.Equal("mine", Read("data/preferences.json"));
    }
}
