// Stand-in for the releases API and its asset downloads, which can't be had here. It serves the
// release that one folder holds (--folder DIR) on the address given with --urls: the installer's
// file name gives the tag, notes.md the body, and every other file is an asset.
using System.Security.Cryptography;
using System.Text.RegularExpressions;

var app = WebApplication.Create(args);
var folder = Path.GetFullPath(app.Configuration["folder"] ?? throw new ArgumentException("缺少 --folder DIR"));

app.MapGet("/repos/{owner}/{repo}/releases/latest", (HttpRequest request) =>
{
    var names = Directory.GetFiles(folder).Select(Path.GetFileName).OfType<string>().ToArray();
    var installer = names.Select(n => Regex.Match(n, @"^FenneVel-(v[^-]+)-Safe-OCR-Setup\.exe$")).FirstOrDefault(m => m.Success);
    if (installer is null) return Results.NotFound();
    var notes = Path.Combine(folder, "notes.md");
    return Results.Json(new
    {
        tag_name = installer.Groups[1].Value,
        draft = false,
        prerelease = false,
        body = File.Exists(notes) ? File.ReadAllText(notes) : null,
        assets = names.Where(n => n != "notes.md").Select(n => new
        {
            name = n,
            browser_download_url = $"{request.Scheme}://{request.Host}/download/{Uri.EscapeDataString(n)}",
            digest = "sha256:" + Digest(Path.Combine(folder, n)),
        }),
    });
});

// Ranges are answered, since the downloads resume.
app.MapGet("/download/{name}", (string name) =>
{
    var path = Path.Combine(folder, name);
    return Path.GetFileName(name) == name && File.Exists(path)
        ? Results.File(path, "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound();
});

app.Run();

static string Digest(string path)
{
    using var file = File.OpenRead(path);
    return Convert.ToHexStringLower(SHA256.HashData(file));
}
