/*
 * Moves an installation's runtime files into a "data" folder under the installation's full path.
 * Prepare creates that folder, merges any old top-level "models" and "cache" folders into it, then
 * moves the root files that IsDataFile accepts. It refuses reparse points at each step. When a
 * destination already exists, the existing entry is kept and the source is left where it is.
 */
namespace FenneVel.Deployment;

internal static class ApplicationData
{
    internal static string DirectoryFor(string installation)
        => Path.Combine(Path.GetFullPath(installation), "data");

    internal static bool IsDataFile(string relative)
    {
        // Backslashes become slashes so that "models\a.bin" matches the "models/" prefix.
        var p = relative.Replace('\\', '/');
        // The prefix checks ignore case, but the exact names in the `is` pattern must match case
        // exactly. StartsWith also accepts names such as "preferences.json.bak".
        return p.StartsWith("data/", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("models/", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("cache/", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("preferences.json", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("model-selection.json", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("test-", StringComparison.OrdinalIgnoreCase)
            || p is "companion.lock" or "ready.status" or "news-last-day.txt"
                or "companion-errors.log" or "ocr-status.json" or "vision-status.json"
                or "model-request.json" or "vision-input.jpg";
    }

    internal static string Prepare(string installation)
    {
        var root = Path.GetFullPath(installation);
        var data = DirectoryFor(root);
        // The link check runs before creation, so a data folder that is already a link causes an
        // exception instead of being used.
        RejectLink(data);
        Directory.CreateDirectory(data);
        foreach (var name in new[] { "models", "cache" })
        {
            var legacy = Path.Combine(root, name);
            if (Directory.Exists(legacy))
                MoveDirectory(legacy, Path.Combine(data, name));
        }
        // Only bare file names from the root reach IsDataFile, so only the name and "test-" rules
        // can match here.
        foreach (var source in Directory.EnumerateFiles(root).Where(p => IsDataFile(Path.GetFileName(p))))
        {
            RejectLink(source);
            var destination = Path.Combine(data, Path.GetFileName(source));
            // An existing destination file wins, and the root copy stays in place.
            if (!File.Exists(destination))
                File.Move(source, destination);
        }
        return data;
    }

    private static void MoveDirectory(string source, string destination)
    {
        RejectLink(source); RejectLink(destination);
        // When the destination is missing, one rename moves the whole tree.
        if (!Directory.Exists(destination))
        {
            Directory.Move(source, destination);
            return;
        }
        foreach (var entry in Directory.EnumerateFileSystemEntries(source))
        {
            RejectLink(entry);
            var target = Path.Combine(destination, Path.GetFileName(entry));
            // Subfolders merge recursively, and files already present at the target are skipped.
            if (Directory.Exists(entry)) MoveDirectory(entry, target);
            else if (!File.Exists(target)) File.Move(entry, target);
        }
        // The source is deleted only when every entry moved out of it. Skipped files keep it
        // alive.
        if (!Directory.EnumerateFileSystemEntries(source).Any()) Directory.Delete(source);
    }

    private static void RejectLink(string path)
    {
        // Existence is checked first because GetAttributes throws on a path that does not exist.
        if ((File.Exists(path) || Directory.Exists(path))
            && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("数据目录不能使用链接：" + path);
    }
}
