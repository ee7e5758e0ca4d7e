/*
 * Tests UpdateTransaction.Apply and Recover on a temporary installation. Package builds an
 * in-memory zip of empty entries with the given names. Install writes each listed file with the
 * version as its text, then writes the manifest that the next Apply reads to find dropped files.
 * InstallFirst sets up v1 with FenneVel.exe and lib/old.dll, and AssertNoTransactionLeft checks
 * that the state file and both staging folders are gone.
 */
using System.IO.Compression;
using System.Text.Json;
using FenneVel.Setup;

namespace FenneVel.Tests;

public sealed class UpdateTransactionTests : TempFolder
{
    static ZipArchive Package(params string[] names)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the writing archive is disposed, and rewinding
        // it lets a second archive read the entries back.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var name in names) zip.CreateEntry(name);
        stream.Position = 0;
        return new ZipArchive(stream);
    }

    // Installs as the installer does: the program files, then the manifest that lists them.
    Action Install(string version, params string[] files) => () =>
    {
        foreach (var file in files) Write(file, version);
        Write("installation-manifest.json", JsonSerializer.Serialize(new { Files = files }));
    };

    void InstallFirst()
    {
        using var package = Package("FenneVel.exe", "lib/old.dll");
        UpdateTransaction.Apply(root, package, Install("v1", "FenneVel.exe", "lib/old.dll"));
    }

    void AssertNoTransactionLeft()
    {
        Assert.False(Exists(".update-state.json"));
        Assert.False(Exists(".update-next"));
        Assert.False(Exists(".update-previous"));
    }

    [Fact]
    public void Apply_ReplacesProgramFilesRemovesDroppedOnesAndLeavesDataFiles()
    {
        InstallFirst();
        Write("data/preferences.json", "mine");
        // The package lists data/preferences.json, but the user's copy must survive the update
        // unchanged.
        using var package = Package("FenneVel.exe", "data/preferences.json");

        UpdateTransaction.Apply(root, package, Install("v2", "FenneVel.exe"));

        Assert.Equal("v2", Read("FenneVel.exe"));
        // lib/old.dll is in the v1 manifest but not in the v2 one, so the update must remove it.
        Assert.False(Exists("lib/old.dll"));
        Assert.Equal("mine", Read("data/preferences.json"));
        AssertNoTransactionLeft();
    }

    [Fact]
    public void Apply_WhenInstallThrows_RestoresTheOldFilesAndRethrows()
    {
        InstallFirst();
        using var package = Package("FenneVel.exe", "lib/new.dll");

        // Before failing, the install step has already overwritten one file and added another, and
        // both must be undone.
        Assert.Throws<IOException>(() => UpdateTransaction.Apply(root, package, () =>
        {
            Write("FenneVel.exe", "v2");
            Write("lib/new.dll", "v2");
            throw new IOException("磁盘已满");
        }));

        Assert.Equal("v1", Read("FenneVel.exe"));
        Assert.Equal("v1", Read("lib/old.dll"));
        Assert.False(Exists("lib/new.dll"));
        AssertNoTransactionLeft();
        // The installation that stands again is readied: its data folder is prepared.
        Assert.True(Exists("data"));
    }

    [Fact]
    public void Apply_RefusesAnEntryThatLeavesTheFolderBeforeAnyFileMoves()
    {
        InstallFirst();
        // This entry climbs out of the installation folder, so Apply must throw before it calls
        // the install step or moves any file.
        using var package = Package("FenneVel.exe", "../escape.dll");
        var installed = false;

        Assert.Throws<InvalidDataException>(() => UpdateTransaction.Apply(root, package, () => installed = true));

        Assert.False(installed);
        Assert.Equal("v1", Read("FenneVel.exe"));
        Assert.Equal("v1", Read("lib/old.dll"));
        AssertNoTransactionLeft();
    }

    [Fact]
    public void Recover_FinishesAnInterruptedInstallByRestoringTheBackup()
    {
        Write("FenneVel.exe", "v2");
        Write("lib/new.dll", "v2");
        Write(".update-previous/FenneVel.exe", "v1");
        // The folder is left as if the process stopped mid-install: new files are in place, the
        // old program is in .update-previous, and the state file names the installing phase and
        // the new files.
        Write(".update-state.json", """{"Phase":"installing","NewFiles":["FenneVel.exe","lib/new.dll"]}""");

        UpdateTransaction.Recover(root);

        Assert.Equal("v1", Read("FenneVel.exe"));
        // lib/new.dll is listed in NewFiles and has no backup, so recovery removes it.
        Assert.False(Exists("lib/new.dll"));
        AssertNoTransactionLeft();
    }
}
