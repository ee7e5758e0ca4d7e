/*
 * Queries the GitHub releases API for the latest release. It returns an AvailableUpdate only for a
 * newer stable version that has its installer asset and a valid SHA-256, taken from the asset's
 * digest field or else from a companion checksum asset.
 */
using System;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FenneVel.Deployment;

internal sealed record AvailableUpdate(string Version, string Name, string Url, string Sha256, string Notes);
internal static class UpdateService
{
    internal const string LatestUrl = "https://api.github.com/repos/example-owner/fennevel-desktop-pet/releases/latest";
    internal static async Task<AvailableUpdate?> Check(string currentVersion, CancellationToken token = default, HttpClient? client = null, string? apiUrl = null)
    {
        // A supplied client is not disposed; only a client created here, with a 20-second timeout,
        // is disposed.
        using var owned = client == null ? new HttpClient { Timeout = TimeSpan.FromSeconds(20) } : null;
        var http = client ?? owned!;
        using var request = new HttpRequestMessage(HttpMethod.Get, apiUrl ?? LatestUrl);
        request.Headers.UserAgent.ParseAdd("FenneVel/" + typeof(UpdateService).Assembly.GetName().Version!.ToString(3));
        request.Headers.Accept.ParseAdd("application/vnd.github+json");
        using var response = await http.SendAsync(request, token); response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        var release = json.RootElement;
        // Drafts and prereleases are treated as no update.
        if (release.GetProperty("draft").GetBoolean() || release.GetProperty("prerelease").GetBoolean()) return null;
        var version = release.GetProperty("tag_name").GetString()!.TrimStart('v');
        // The current version drops its build metadata and prerelease suffix first, so
        // "1.2.0-beta+abc" compares as 1.2.0. Equal or older releases give null.
        if (!Version.TryParse(version, out var latest) || !Version.TryParse(currentVersion.Split('+')[0].Split('-')[0], out var current) || latest <= current) return null;
        // The asset must follow this exact name, e.g. tag "v1.3.0" gives
        // "FenneVel-v1.3.0-Safe-OCR-Setup.exe".
        var name = "FenneVel-v" + version + "-Safe-OCR-Setup.exe";
        var assets = release.GetProperty("assets").EnumerateArray().ToArray();
        var installer = assets.FirstOrDefault(a => a.GetProperty("name").GetString() == name);
        // A newer release without its installer throws rather than returning null, so it is not
        // mistaken for "up to date".
        if (installer.ValueKind == JsonValueKind.Undefined) throw new IOException("新版本的安装器暂未准备完成，请稍后重试。");
        var digest = installer.TryGetProperty("digest", out var value) ? value.GetString() ?? "" : "";
        // Strips the 7-character "sha256:" prefix; any other digest leaves sha empty and triggers
        // the fallback.
        var sha = digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) ? digest[7..] : "";
        if (!Regex.IsMatch(sha, "^[a-fA-F0-9]{64}$"))
        {
            var checksum = assets.FirstOrDefault(a => a.GetProperty("name").GetString() == name.Replace(".exe", ".sha256"));
            if (checksum.ValueKind == JsonValueKind.Undefined) throw new IOException("新版本的校验文件暂未准备完成。");
            using var sums = new HttpRequestMessage(HttpMethod.Get, checksum.GetProperty("browser_download_url").GetString());
            sums.Headers.UserAgent.ParseAdd("FenneVel/" + typeof(UpdateService).Assembly.GetName().Version!.ToString(3));
            using var sumResponse = await http.SendAsync(sums, token); sumResponse.EnsureSuccessStatusCode();
            // The first whitespace-separated token is taken, so a bare hash or a "hash  filename"
            // line both yield the hash.
            sha = (await sumResponse.Content.ReadAsStringAsync(token)).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        }
        // Either source must yield exactly 64 hex digits, and the stored hash is lowercased.
        if (!Regex.IsMatch(sha, "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("更新文件校验信息无效。");
        return new(version, name, installer.GetProperty("browser_download_url").GetString()!, sha.ToLowerInvariant(), release.GetProperty("body").GetString() ?? "");
    }
}
