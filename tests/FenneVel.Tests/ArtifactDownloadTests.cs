/*
 * Drives ArtifactDownload.Download through an HttpClient built on FakeServer. The cases are a
 * fresh download, resuming a .partial file, a server that ignores ranges or answers 416, a wrong
 * hash and a truncated body. Each test gets a new server and a fresh 3000-byte random body, and
 * that body's SHA-256 is the expected hash.
 */
using System.Security.Cryptography;
using FenneVel.Deployment;

namespace FenneVel.Tests;

public sealed class ArtifactDownloadTests : TempFolder
{
    const string Url = "http://localhost/setup.exe";
    readonly byte[] body = RandomNumberGenerator.GetBytes(3000);
    readonly FakeServer server = new();
    string Destination => Path.Combine(root, "setup.exe");
    /// <summary>
    /// The unfinished download sits beside the destination with a .partial suffix, and KeepPartial
    /// seeds it to stand for an interrupted earlier attempt.
    /// </summary>
    string Partial => Destination + ".partial";
    string Hash => Convert.ToHexStringLower(SHA256.HashData(body));

    public ArtifactDownloadTests() => server.Files["/setup.exe"] = body;

    Task Download(IProgress<ArtifactDownload.Progress>? progress = null)
        => ArtifactDownload.Download(Url, Destination, Hash, progress, client: new HttpClient(server));

    void KeepPartial(byte[] bytes) => File.WriteAllBytes(Partial, bytes);

    sealed class Reports : List<ArtifactDownload.Progress>, IProgress<ArtifactDownload.Progress>
    {
        public void Report(ArtifactDownload.Progress value) => Add(value);
    }

    [Fact]
    public async Task Download_VerifiesMovesIntoPlaceAndReportsProgress()
    {
        var reports = new Reports();

        await Download(reports);

        Assert.Equal(body, File.ReadAllBytes(Destination));
        Assert.False(File.Exists(Partial));
        // The last report must have both values equal to the body length, 3000.
        Assert.Equal(new ArtifactDownload.Progress(body.Length, body.Length), reports[^1]);
    }

    [Fact]
    public async Task Download_ResumesAPartialFileWithARangeRequest()
    {
        KeepPartial(body[..1000]);

        await Download();

        // FakeServer logs each request's Range header. Exactly one request is expected, starting
        // at byte 1000, which is the partial file's length.
        Assert.Equal(1000, server.Ranges.Single()!.Ranges.Single().From);
        Assert.Equal(body, File.ReadAllBytes(Destination));
    }

    [Fact]
    public async Task Download_RestartsFromZeroWhenTheServerSendsTheWholeBody()
    {
        // These 1000 zero bytes don't match the body. Because of IgnoreRange the server answers
        // 200 with all 3000 bytes, so the result matches only if the partial data is dropped
        // rather than kept as a prefix.
        KeepPartial(new byte[1000]);
        server.IgnoreRange = true;

        await Download();

        Assert.Equal(body, File.ReadAllBytes(Destination));
    }

    [Fact]
    public async Task Download_AcceptsACompletePartialFileThatTheServerAnswersWith416()
    {
        // The partial file already holds all 3000 bytes, so the range starts at 3000 and
        // FakeServer answers 416. The file is still expected to be verified and moved into place.
        KeepPartial(body);

        await Download();

        Assert.Equal(body, File.ReadAllBytes(Destination));
        Assert.False(File.Exists(Partial));
    }

    [Fact]
    public async Task Download_WithAWrongHash_DeletesThePartialFileAndThrows()
    {
        await Assert.ThrowsAsync<InvalidDataException>(
            () => ArtifactDownload.Download(Url, Destination, new string('0', 64), client: new HttpClient(server)));

        Assert.False(File.Exists(Partial));
        Assert.False(File.Exists(Destination));
    }

    [Fact]
    public async Task Download_WithABodyShorterThanAnnounced_ThrowsAndKeepsThePartialFile()
    {
        // With Cut = 500 the server announces 3000 bytes but sends only 2500. Those 2500 bytes
        // must stay in .partial so a later attempt can resume.
        server.Cut = 500;

        await Assert.ThrowsAsync<IOException>(() => Download());

        Assert.Equal(body[..2500], File.ReadAllBytes(Partial));
        Assert.False(File.Exists(Destination));
    }
}
