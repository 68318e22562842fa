/*
 * Checks ServerAccount. RegisterAsync posts a form and maps HTTP statuses, a client time-out and
 * caller cancellation to outcomes. The validators and GamePassword fix which logins and passwords
 * the game can hold, and Unprotect turns input it cannot decode into null.
 */
using System.Net;
using BrideNex.Core;

namespace BrideNex.Tests;

public class ServerAccountTests
{
    private const string Url = "http://accounts.test/register";

    [Fact]
    public async Task Register_PostsTheFormAndMapsTheAnswer()
    {
        var server = new FakeServer();
        string? posted = null;
        server.Respond = r =>
        {
            // The callback is synchronous, so the form body is read by blocking on Result.
            posted = r.Content!.ReadAsStringAsync().Result;
            return new HttpResponseMessage(HttpStatusCode.Created);
        };

        Assert.Equal(RegisterOutcome.Success,
            await ServerAccount.RegisterAsync(server.Client(), Url, "  ab12-cd ", "ivan", "12345", CancellationToken.None));
        // The serial is trimmed and upper-cased before posting.
        Assert.Equal("login=ivan&password=12345&serial=AB12-CD", posted);
    }

    /// <summary>
    /// Conflict, Forbidden and GatewayTimeout each have their own outcome, while 500 maps to
    /// Failed.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Conflict, RegisterOutcome.Taken)]
    [InlineData(HttpStatusCode.Forbidden, RegisterOutcome.Forbidden)]
    [InlineData(HttpStatusCode.GatewayTimeout, RegisterOutcome.Timeout)]
    [InlineData(HttpStatusCode.InternalServerError, RegisterOutcome.Failed)]
    public async Task Register_MapsRefusals(HttpStatusCode status, RegisterOutcome expected)
    {
        var server = new FakeServer { Respond = _ => new HttpResponseMessage(status) };
        Assert.Equal(expected,
            await ServerAccount.RegisterAsync(server.Client(), Url, "S", "ivan", "12345", CancellationToken.None));
    }

    [Fact]
    public async Task Register_ClientTimeoutIsTimeout_CancellationPropagates()
    {
        var server = new FakeServer { Delay = TimeSpan.FromSeconds(30) };
        // The client's 100 ms time-out fires long before the 30 s delay and comes back as Timeout,
        // not as an exception.
        var http = new HttpClient(server) { Timeout = TimeSpan.FromMilliseconds(100) };
        Assert.Equal(RegisterOutcome.Timeout,
            await ServerAccount.RegisterAsync(http, Url, "S", "ivan", "12345", CancellationToken.None));

        // Cancelling the caller's token instead propagates as an exception, which keeps the two
        // cases apart.
        using var cts = new CancellationTokenSource(100);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            ServerAccount.RegisterAsync(server.Client(), Url, "S", "ivan", "12345", cts.Token));
    }

    [Fact]
    public void Validate_RefusesWhatTheGamePasswordCannotHold()
    {
        Assert.Null(ServerAccount.ValidateLogin("ivan_2"));
        Assert.Null(ServerAccount.ValidatePassword("12-45!"));
        // Hyphens, spaces and Cyrillic letters make a login invalid, while a password may hold a
        // hyphen and !.
        foreach (var login in new[] { "", "iv-an", "iv an", "иван" })
            Assert.NotNull(ServerAccount.ValidateLogin(login));
        foreach (var password in new[] { "", "12 45" })
            Assert.NotNull(ServerAccount.ValidatePassword(password));

        // The game password joins login and password with a hyphen.
        Assert.Equal("ivan-12345", ServerAccount.GamePassword("ivan", "12345"));
    }

    [Fact]
    public void Unprotect_GivesNullForWhatItCannotDecode()
    {
        Assert.Null(ServerAccount.Unprotect(null));
        Assert.Null(ServerAccount.Unprotect(""));
        Assert.Null(ServerAccount.Unprotect("bm90IGEgRFBBUEkgYmxvYg=="));
        // Null, empty input, well-formed Base64 that Unprotect cannot decode and non-Base64 text
        // all give null.
        Assert.Null(ServerAccount.Unprotect("not base64 at all"));
    }
}
