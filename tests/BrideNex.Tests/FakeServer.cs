using System.Net;

namespace BrideNex.Tests;

/// <summary>
/// Stand-in for the community's HTTP servers: answers a request with the bytes a test put under its
/// address (404 for anything else) unless <see cref="Respond"/> answers first, and records every request.
/// </summary>
internal sealed class FakeServer : HttpMessageHandler
{
    public Dictionary<string, byte[]> Files { get; } = new();
    public List<string> Requested { get; } = new();
    public Func<HttpRequestMessage, HttpResponseMessage?>? Respond { get; set; }
    /// <summary>How long the server takes to answer; the client's own time-out may run out first.</summary>
    public TimeSpan Delay { get; set; }

    public HttpClient Client() => new(this);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        string url = request.RequestUri!.AbsoluteUri;
        lock (Requested) Requested.Add(url);
        await Task.Delay(Delay, ct);
        if (Respond?.Invoke(request) is { } answer) return answer;
        return Files.TryGetValue(url, out var bytes)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }
            : new HttpResponseMessage(HttpStatusCode.NotFound);
    }
}

/// <summary>A fresh folder under the temp folder, removed after the test.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("bridenex-").FullName;

    public string File(string relPath, string? text = null)
    {
        var full = System.IO.Path.Combine(Path, relPath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        if (text is not null) System.IO.File.WriteAllText(full, text);
        return full;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch { }
    }
}

/// <summary>Keeps every progress report, synchronously and from any thread.</summary>
internal sealed class ProgressLog : IProgress<BrideNex.Core.ProgressInfo>
{
    public List<BrideNex.Core.ProgressInfo> Reports { get; } = new();

    public void Report(BrideNex.Core.ProgressInfo value)
    {
        lock (Reports) Reports.Add(value);
    }
}
