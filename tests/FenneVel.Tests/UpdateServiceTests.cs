/*
 * Checks UpdateService.Check, which reads the latest-release JSON from FakeServer, compares its
 * tag with version 1.2.0 and picks out the installer asset. Release stores that JSON under the API
 * path, and Asset builds one asset entry with an optional digest.
 */
using System.Text;
using System.Text.Json;
using FenneVel.Deployment;

namespace FenneVel.Tests;

public sealed class UpdateServiceTests
{
    const string Api = "http://localhost/releases/latest";
    const string Installer = "FenneVel-v9.0.0-Safe-OCR-Setup.exe";
    /// <summary>
    /// This mixes upper and lower case across 64 hex characters, so the tests can see the digest
    /// come back in lower case.
    /// </summary>
    static readonly string Sha = new string('A', 63) + "b";
    readonly FakeServer server = new();

    void Release(object[] assets, string tag = "v9.0.0", bool draft = false, bool prerelease = false)
        => server.Files["/releases/latest"] = JsonSerializer.SerializeToUtf8Bytes(
            new { tag_name = tag, draft, prerelease, body = "## 新功能", assets });

    Task<AvailableUpdate?> Check() => UpdateService.Check("1.2.0", client: new HttpClient(server), apiUrl: Api);

    static object Asset(string name, string? digest = null)
        => new { name, browser_download_url = "http://localhost/download/" + name, digest };

    [Fact]
    public async Task Check_NewerRelease_GivesTheInstallerAndItsDigestInLowerCase()
    {
        Release([Asset("notes.txt"), Asset(Installer, "sha256:" + Sha)]);

        var update = await Check();

        // The tag's leading v is dropped from the version, and the release body becomes the notes.
        Assert.Equal(new AvailableUpdate("9.0.0", Installer, "http://localhost/download/" + Installer, Sha.ToLowerInvariant(), "## 新功能"), update);
    }

    [Fact]
    public async Task Check_WithoutADigest_TakesTheFirstTokenOfTheChecksumAsset()
    {
        Release([Asset(Installer), Asset("FenneVel-v9.0.0-Safe-OCR-Setup.sha256")]);
        // The checksum file puts the hash, two spaces, then the file name. Only the first token is
        // expected to be kept as the hash.
        server.Files["/download/FenneVel-v9.0.0-Safe-OCR-Setup.sha256"] = Encoding.UTF8.GetBytes(Sha + "  " + Installer + "\n");

        Assert.Equal(Sha.ToLowerInvariant(), (await Check())!.Sha256);
    }

    [Theory]
    [InlineData("v9.0.0", true, false)]
    [InlineData("v9.0.0", false, true)]
    [InlineData("v1.2.0", false, false)]
    public async Task Check_GivesNullForADraftAPrereleaseOrNoNewerVersion(string tag, bool draft, bool prerelease)
    {
        // The installer name follows the tag, so only the draft flag, the prerelease flag or an
        // equal version makes the result null.
        Release([Asset("FenneVel-" + tag + "-Safe-OCR-Setup.exe", "sha256:" + Sha)], tag, draft, prerelease);

        Assert.Null(await Check());
    }

    [Fact]
    public async Task Check_WithoutTheInstallerAsset_Throws()
    {
        // The release is tagged v9.0.0, but its only installer is for v8.0.0, so no installer
        // matches and Check must throw.
        Release([Asset("FenneVel-v8.0.0-Safe-OCR-Setup.exe", "sha256:" + Sha)]);

        await Assert.ThrowsAsync<IOException>(Check);
    }
}
