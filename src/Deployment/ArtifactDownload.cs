/*
 * Downloads a file into a ".partial" sibling and resumes with an HTTP Range request when that file
 * already exists. The partial file is renamed to the destination only after ModelStore.Hash
 * matches the expected hash. A destination that already matches skips the network entirely.
 * Progress reports cumulative bytes against the total when the server reveals one.
 */
using System.Net.Http.Headers;

namespace FenneVel.Deployment;

internal static class ArtifactDownload
{
    internal sealed record Progress(long Received, long Total)
    {
        /// <summary>
        /// For example, 50 of 200 bytes gives 25. An unknown or zero total reports 0.
        /// </summary>
        internal double Percent => Total <= 0 ? 0 : Math.Clamp(100.0 * Received / Total, 0, 100);
        public override string ToString() => Total <= 0
            ? $"已下载 {Received / 1048576.0:0.0} MB"
            : $"{Received / 1048576.0:0.0} / {Total / 1048576.0:0.0} MB · {Percent:0}%";
    }

    internal static async Task Download(string url, string destination, string expectedHash,
        IProgress<Progress>? progress = null, CancellationToken token = default, HttpClient? client = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        if (File.Exists(destination) && await ModelStore.Hash(destination, token) == expectedHash) return;
        var partial = destination + ".partial";
        // The resume offset is simply the partial file's current length.
        var resumeFrom = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        // A client is created and disposed here only when the caller passes none. A caller's
        // client is never disposed.
        using var owned = client is null ? new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(20),
        }) { Timeout = TimeSpan.FromHours(2) } : null;
        var http = client ?? owned!;
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd($"FenneVel/{typeof(ArtifactDownload).Assembly.GetName().Version?.ToString(3)}");
        if (resumeFrom > 0) request.Headers.Range = new RangeHeaderValue(resumeFrom, null);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // A 416 response means nothing lies past the offset, so the partial may already be
        // complete and the hash decides.
        if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            if (await ModelStore.Hash(partial, token) == expectedHash)
            {
                File.Move(partial, destination, overwrite: true);
                return;
            }
            File.Delete(partial);
            throw new IOException("未完成的下载需要重新开始，请重试。");
        }
        response.EnsureSuccessStatusCode();
        // Resuming requires a 206 response whose Content-Range starts at the offset. Otherwise the
        // body is the whole file, and the partial is recreated from zero.
        var partialResponse = resumeFrom > 0
            && response.Content.Headers.ContentRange?.From == resumeFrom
            && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
        if (!partialResponse) resumeFrom = 0;
        // Content-Range length is preferred. Otherwise, resuming at 300 with a Content-Length of
        // 700 gives 1000. Neither header gives 0, which means unknown.
        long total = response.Content.Headers.ContentRange?.Length
            ?? (response.Content.Headers.ContentLength ?? 0) + resumeFrom;
        await using (var body = await response.Content.ReadAsStreamAsync(token))
        await using (var file = new FileStream(partial,
            partialResponse ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.Read, 1024 * 1024, useAsync: true))
        {
            var buffer = new byte[1024 * 1024];
            long received = resumeFrom;
            while (true)
            {
                int read;
                using (var stalled = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // A dead TCP peer can keep an HTTP body quiet indefinitely.
                    // The timer only covers the wait for the next chunk.
                    stalled.CancelAfter(TimeSpan.FromSeconds(45));
                    // The filter separates a stall timeout, which becomes an IOException, from the
                    // caller's own cancellation, which propagates unchanged.
                    try { read = await body.ReadAsync(buffer, stalled.Token); }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested)
                    { throw new IOException("下载连接暂时没有响应。"); }
                }
                if (read == 0) break;
                await file.WriteAsync(buffer.AsMemory(0, read), token);
                received += read;
                progress?.Report(new Progress(received, total));
            }
        }
        // A short body leaves the partial on disk so that a later call resumes from it.
        if (total > 0 && new FileInfo(partial).Length < total)
            throw new IOException("下载连接提前结束，已有进度已保留，请重试。");
        // A hash mismatch deletes the partial so that the next attempt starts fresh.
        if (await ModelStore.Hash(partial, token) != expectedHash)
        { File.Delete(partial); throw new InvalidDataException("下载文件校验未通过，请重试。"); }
        // Overwrite replaces any stale destination that failed the earlier hash check.
        File.Move(partial, destination, overwrite: true);
    }
}
