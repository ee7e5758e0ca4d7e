/*
 * Checks how ApplicationData.Prepare gathers an installation's legacy data into data/ and how
 * IsDataFile sorts relative paths into data and program files. Each test works in its own
 * temporary folder.
 */
using FenneVel.Deployment;

namespace FenneVel.Tests;

public sealed class ApplicationDataTests : TempFolder
{
    [Fact]
    public void Prepare_MovesLegacyDataIntoDataAndKeepsWhatDataHolds()
    {
        Write("models/old/a.gguf", "a");
        Write("data/models/b.gguf", "b");
        Write("cache/updates/setup.exe", "setup");
        Write("preferences.json", "old");
        Write("data/preferences.json", "new");
        Write("model-selection.json", "selection");
        Write("FenneVel.exe", "program");

        // Prepare is expected to return the full path of data/ under the installation root, which
        // here is the base class's temporary folder.
        Assert.Equal(Path.Combine(root, "data"), ApplicationData.Prepare(root));

        Assert.Equal("a", Read("data/models/old/a.gguf"));
        Assert.Equal("b", Read("data/models/b.gguf"));
        Assert.Equal("setup", Read("data/cache/updates/setup.exe"));
        Assert.Equal("selection", Read("data/model-selection.json"));
        // The legacy folders must be gone afterwards, not left behind empty.
        Assert.False(Exists("models"));
        Assert.False(Exists("cache"));
        // data/ already held preferences.json: the root copy stays where it was.
        Assert.Equal("new", Read("data/preferences.json"));
        Assert.Equal("old", Read("preferences.json"));
        // Program files at the root are not data and stay where they are.
        Assert.Equal("program", Read("FenneVel.exe"));
    }

    [Fact]
    public void Prepare_RefusesALinkNamedData()
    {
        var elsewhere = Directory.CreateDirectory(Path.Combine(root, "elsewhere")).FullName;
        // The link's target is a real, empty folder, so being a link is all that sets this case
        // apart from a plain data folder.
        File.CreateSymbolicLink(Path.Combine(root, "data"), elsewhere);

        Assert.Throws<IOException>(() => ApplicationData.Prepare(root));
    }

    /// <summary>
    /// The last two cases show that only the first path segment decides: models nested under lib/
    /// is not data.
    /// </summary>
    [Theory]
    [InlineData(@"Models\a.gguf", true)]
    [InlineData("DATA/x", true)]
    [InlineData("Preferences.json", true)]
    [InlineData("FenneVel.exe", false)]
    [InlineData("lib/models/a.dll", false)]
    public void IsDataFile_MatchesEitherSeparatorInAnyCase(string relative, bool data)
        => Assert.Equal(data, ApplicationData.IsDataFile(relative));
}
