using System.Net;
using System.Net.Http.Headers;

namespace FenneVel.Tests;

// Serves byte arrays by path as a download server does, answering Range requests with 206 or 416.
internal sealed class FakeServer : HttpMessageHandler
{
    internal readonly Dictionary<string, byte[]> Files = [];
    internal readonly List<RangeHeaderValue?> Ranges = [];
    internal bool IgnoreRange;
    // Bytes left off the end of a body while its whole length is still announced.
    internal int Cut;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        Ranges.Add(request.Headers.Range);
        if (!Files.TryGetValue(request.RequestUri!.AbsolutePath, out var body))
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        var from = (int)(IgnoreRange ? 0 : request.Headers.Range?.Ranges.First().From ?? 0);
        if (from > 0 && from >= body.Length)
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable));
        var content = new ByteArrayContent(body, from, body.Length - from - Cut);
        content.Headers.ContentLength = body.Length - from;
        if (from > 0) content.Headers.ContentRange = new ContentRangeHeaderValue(from, body.Length - 1, body.Length);
        return Task.FromResult(new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK) { Content = content });
    }
}
