/*
 * Gives each test instance a fresh temporary folder with a fennevel- prefix, plus helpers that
 * write, read and check paths relative to it.
 */
namespace FenneVel.Tests;

// Each test works in a folder of its own, removed afterwards.
public abstract class TempFolder : IDisposable
{
    protected readonly string root = Directory.CreateTempSubdirectory("fennevel-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    protected string Write(string relative, string text)
    {
        var path = Path.Combine(root, relative);
        // Parent folders are created first, so a nested path needs only one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    protected string Read(string relative) => File.ReadAllText(Path.Combine(root, relative));

    protected bool Exists(string relative) => File.Exists(Path.Combine(root, relative)) || Directory.Exists(Path.Combine(root, relative));
}
