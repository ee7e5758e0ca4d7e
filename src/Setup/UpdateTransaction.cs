/*
 * Applies an update as a journaled transaction inside the install directory. Archive files are
 * first extracted to a staging folder. Then every non-data file named in the old manifest or the
 * new archive is moved into a backup folder, the caller's install and verify callbacks run, and
 * the journal is marked committed. A JSON journal records the phase before each step. Recover, run
 * at the start of Apply and after any failure, either discards the backup after a commit or
 * deletes new files and moves the backups back.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace FenneVel.Setup;

internal static class UpdateTransaction
{
    private const string JournalName = ".update-state.json";
    private const string PreviousName = ".update-previous";
    private const string StageName = ".update-next";

    /// <summary>
    /// Requires the result to lie strictly below root, so an entry such as "..\AppX\a" under root
    /// "C:\App" resolves to "C:\AppX\a", fails the "C:\App\" prefix check and throws.
    /// </summary>
    private static string Resolve(string root, string relative)
    {
        var full = Path.GetFullPath(Path.Combine(root, relative));
        var basePath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        if (!full.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新文件路径无效。");
        return full;
    }

    private static bool Preserved(string relative) => FenneVel.Deployment.ApplicationData.IsDataFile(relative);

    /// <summary>
    /// Writes to a temporary file and then moves it over the journal, so the journal is replaced in
    /// one step rather than rewritten in place.
    /// </summary>
    private static void Write(string target, Journal journal)
    {
        var path = Path.Combine(target, JournalName);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(journal));
        File.Move(path + ".tmp", path, true);
    }

    internal static void Recover(string target)
    {
        var journalPath = Path.Combine(target, JournalName);
        if (!File.Exists(journalPath)) return;
        var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(journalPath))!;
        var previous = Path.Combine(target, PreviousName);
        // A committed journal skips rollback and only removes the backup and staging folders.
        if (journal.Phase != "committed")
        {
            if (journal.Phase == "installing")
            {
                // NewFiles includes installation-manifest.json, so the manifest from the failed
                // install is removed as well and the old one comes back from the backup.
                foreach (var relative in journal.NewFiles.Where(p => !Preserved(p)))
                {
                var installed = Resolve(target, relative);
                if (File.Exists(installed)) File.Delete(installed);
                }
                // Marking the phase "restoring" before files are moved back keeps a repeated
                // Recover after a crash from deleting files that were already restored under the
                // same names.
                Write(target, journal with { Phase = "restoring" });
            }
            if (Directory.Exists(previous))
                foreach (var old in Directory.GetFiles(previous, "*", SearchOption.AllDirectories))
                {
                    var relative = Path.GetRelativePath(previous, old);
                    var restore = Resolve(target, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(restore)!);
                    File.Move(old, restore, true);
                }
        }
        Clean(target, previous, Path.Combine(target, StageName));
        File.Delete(journalPath);
    }

    internal static void Apply(string target, ZipArchive archive, Action install, Action? verify = null)
    {
        target = InstallationLifecycle.ValidateDirectory(target);
        Directory.CreateDirectory(target);
        Recover(target);
        var stage = Path.Combine(target, StageName);
        var previous = Path.Combine(target, PreviousName);
        // Entries with an empty Name are directory entries. Data files are never extracted or
        // replaced.
        var fileEntries = archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name) && !Preserved(e.FullName)).ToArray();
        var files = fileEntries.Select(e => e.FullName).Append("installation-manifest.json").ToArray();
        try
        {
            // Staging happens before any installed file is moved, so an archive entry that escapes
            // the folder fails here while the install directory is still untouched.
            if (Directory.Exists(stage)) Clean(target, stage);
            Directory.CreateDirectory(stage);
            foreach (var entry in fileEntries)
            {
                var candidate = Resolve(stage, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(candidate)!);
                entry.ExtractToFile(candidate, true);
            }
            var manifestPath = Path.Combine(target, "installation-manifest.json");
            using var oldManifest = File.Exists(manifestPath) ? JsonDocument.Parse(File.ReadAllText(manifestPath)) : null;
            var oldFiles = oldManifest?.RootElement.GetProperty("Files").EnumerateArray().Select(e => e.GetString()!).ToArray() ?? [];
            // Old and new lists are merged case-insensitively, so files the new version drops are
            // also backed up and not left behind.
            var transactionFiles = oldFiles.Concat(files).Where(p => !Preserved(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // The "moving" phase is recorded before the first file moves, so an interruption here
            // is undone by moving the backups back.
            Write(target, new Journal("moving", files));
            foreach (var relative in transactionFiles)
            {
                var old = Resolve(target, relative);
                if (!File.Exists(old)) continue;
                var backup = Resolve(previous, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                File.Move(old, backup);
            }
            Write(target, new Journal("installing", files));
            install();
            verify?.Invoke();
            Write(target, new Journal("committed", files));
            Recover(target);
        }
        catch
        {
            // Installation is finished again on the restored files only if the executable is back.
            // Any error from that step is swallowed, and the original exception is rethrown.
            Recover(target);
            if (File.Exists(Path.Combine(target, "FenneVel.exe")))
                try { InstallerForm.FinishInstallation(target, Environment.ProcessPath); }
                catch { }
            throw;
        }
        finally
        {
            // If the journal survived because recovery failed, the staging folder is kept for the
            // next Recover.
            if (!File.Exists(Path.Combine(target, JournalName))) Clean(target, stage);
        }
    }

    private static void Clean(string target, params string[] directories)
    {
        foreach (var directory in directories)
        {
            var full = Path.GetFullPath(directory);
            var basePath = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
            // Each folder must lie below target before it is deleted recursively.
            if (!full.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新临时目录无效。");
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }
    private sealed record Journal(string Phase, string[] NewFiles);
}
