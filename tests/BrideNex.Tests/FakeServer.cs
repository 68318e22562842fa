using System.Net;

namespace BrideNex.Tests;

/// <summary>
/// Stand-in for the community's HTTP servers: answers a GET with the bytes a test put under its
/// address (404 for anything else), or with what <see cref="Respond"/> returns, and records every request.
/// </summary>
internal sealed class FakeServer : HttpMessageHandler
{
    public Dictionary<string, byte[]> Files { get; } = new();
    public List<string> Requested { get; } = new();
    public Func<HttpRequestMessage, HttpResponseMessage>? Respond { get; set; }

    public HttpClient Client() => new(this);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        string url = request.RequestUri!.AbsoluteUri;
        lock (Requested) Requested.Add(url);
        if (Respond is not null) return Respond(request);
        await Task.Yield();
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
