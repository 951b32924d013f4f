/*
 * Tests log selection, bundle splitting and ticket upload. SupportSelection.Defaults picks files
 * within a byte budget. SupportBundle.Prepare either passes a bundle through unchanged or cuts it
 * into numbered parts plus a CRC file. The FreshdeskService tests run the real service against one
 * shared loopback server. Each test replaces the server's Handler to make ticket and note requests
 * succeed or fail, then inspects the recorded requests.
 */
using System.Text;
using System.Text.RegularExpressions;
using ObreMex.Services;
using Xunit;

namespace ObreMex.Tests;

public class SupportTests
{
    /// <summary>
    /// The timestamp is daysOld days before a fixed reference, so which archive counts as newest
    /// depends only on daysOld.
    /// </summary>
    private static SupportSelection.Candidate File(string path, long length, int daysOld) =>
        new(path, length, new DateTime(2026, 12, 1).AddDays(-daysOld));

    [Fact]
    public void Defaults_KeepRawLogsAndTheNewestArchivesThatFitFolderByFolder()
    {
        var selected = SupportSelection.Defaults(new[]
        {
            File("/logs/a/manager.log", 5000, 0),        // raw: always in, counted as 500
            File("/logs/a/old.zip", 100, 3),             // fits, but its folder already lost a newer archive
            File("/logs/a/newer.zip", 800, 1),           // does not fit: 500 + 800 > 1000
            File("/logs/b/newest.zip", 300, 0),          // fits: 800
            File("/logs/b/second.zip", 150, 2),          // fits: 950
        }, budget: 1000);

        // Sorting makes the comparison ignore the order that Defaults returns.
        Assert.Equal(new[] { "/logs/a/manager.log", "/logs/b/newest.zip", "/logs/b/second.zip" },
            selected.OrderBy(p => p, StringComparer.Ordinal));
    }

    [Fact]
    public void Bundle_WithinThePartSize_IsAttachedAsItIs()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var bundle = Path.Combine(dir, "logs.zip");
        System.IO.File.WriteAllText(bundle, "12345678");

        // The file is 8 bytes and the part size is 8, so a size equal to the limit still counts as
        // within it and the bundle is attached as is.
        var plan = SupportBundle.Prepare(bundle, "logs.zip", dir, 8);

        Assert.Equal(new[] { bundle }, plan.TicketFiles);
        Assert.False(plan.IsSplit);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Bundle_OverThePartSize_SplitsIntoPartsThatJoinBackWithACrcFile()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var bundle = Path.Combine(dir, "logs.zip");
        System.IO.File.WriteAllText(bundle, "123456789");

        // With 9 bytes and parts of 4, the split gives 4 + 4 + 1 bytes, hence three parts, written
        // to a separate parts folder.
        var plan = SupportBundle.Prepare(bundle, "logs.zip", Path.Combine(dir, "parts"), 4);

        // Part one goes on the ticket as TicketFiles[0], with the CRC file at index 1, and the
        // remaining parts are note files; joined in this order they must rebuild the input.
        var parts = new[] { plan.TicketFiles[0] }.Concat(plan.NoteFiles).ToList();
        Assert.Equal(new[] { "logs.zip.001", "logs.zip.002", "logs.zip.003" }, parts.Select(Path.GetFileName));
        Assert.Equal("123456789", string.Concat(parts.Select(System.IO.File.ReadAllText)));
        Assert.Equal(3, plan.TotalParts);
        var crc = System.IO.File.ReadAllText(plan.TicketFiles[1]);
        // Size is the whole bundle's length, and each line of the CRC file ends in CRLF.
        Assert.Contains("size=9\r\n", crc);
        Assert.Contains("crc32=CBF43926\r\n", crc);   // the CRC-32 check value of "123456789"
        Directory.Delete(dir, true);
    }
}

/// <summary>
/// FreshdeskService reads its address once, from OBREMEX_FRESHDESK_URL: every test here shares one
/// loopback server and sets its answers.
/// </summary>
public class FreshdeskServiceTests : IClassFixture<FreshdeskServiceTests.Server>, IDisposable
{
    public sealed class Server : IDisposable
    {
        public TestHttpServer Http { get; } = new();
        /// <summary>
        /// Runs before any test constructs a FreshdeskService, so the service sees the loopback
        /// address when it reads the variable.
        /// </summary>
        public Server() => Environment.SetEnvironmentVariable("OBREMEX_FRESHDESK_URL", Http.Url);
        public void Dispose() => Http.Dispose();
    }

    /// <summary>
    /// The bundle is made 100 bytes longer than this, so it splits into exactly two parts of which
    /// the second is small.
    /// </summary>
    private const long PartBytes = 18 * 1024 * 1024;
    private readonly TestHttpServer _http;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly string _bundle;
    private long _nextTicket = 100;

    public FreshdeskServiceTests(Server server)
    {
        _http = server.Http;
        // The fixture's server lives across tests, so earlier requests are cleared; the lock
        // matches the one the server takes when it records a request.
        lock (_http.Requests) _http.Requests.Clear();
        Directory.CreateDirectory(_dir);
        _bundle = Path.Combine(_dir, "logs.zip");
        using var file = System.IO.File.Create(_bundle);
        // Grows the empty file to its size without writing any content.
        file.SetLength(PartBytes + 100);   // two parts
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Each call answers 201 with a new id, so the first ticket gets 101; Interlocked is used
    /// because the handler runs on the server's task.
    /// </summary>
    private (int, byte[]) Ticket() => (201, Encoding.UTF8.GetBytes($"{{\"id\":{Interlocked.Increment(ref _nextTicket)}}}"));

    private static readonly (int, byte[]) Fail = (500, Array.Empty<byte>());

    /// <summary>
    /// Collects attachment file names from the multipart headers, quoted or not, in the order they
    /// appear.
    /// </summary>
    private static List<string> Attachments(string body) =>
        Regex.Matches(body, "; filename=\"?([^\";\r\n]+)").Cast<Match>().Select(m => m.Groups[1].Value).ToList();

    private Task<FreshdeskService.TicketOutcome> Send() =>
        new FreshdeskService().CreateTicketWithBundle("user@example.com", "Help", "<p>text</p>", _bundle, "logs.zip", _dir);

    [Fact]
    public async Task SplitBundle_TicketCarriesPartOneAndTheCrc_TheRestGoesAsNotes()
    {
        // Note requests succeed and every other request creates a ticket.
        _http.Handler = (request, _) => request.EndsWith("/notes") ? (201, Encoding.UTF8.GetBytes("{}")) : Ticket();

        var outcome = await Send();

        Assert.True(outcome.Created && outcome.Complete);
        Assert.Equal(2, _http.Requests.Count);
        Assert.Equal("POST /api/v2/tickets", _http.Requests[0].Request);
        Assert.Equal(new[] { "logs.zip.001", "logs.zip.crc" }, Attachments(_http.Requests[0].Body));
        Assert.Contains("split into 2 parts", _http.Requests[0].Body);
        Assert.Equal($"POST /api/v2/tickets/{outcome.TicketId}/notes", _http.Requests[1].Request);
        Assert.Equal(new[] { "logs.zip.002" }, Attachments(_http.Requests[1].Body));
    }

    [Fact]
    public async Task NoteThatKeepsFailing_GoesOutOnAFollowUpTicket()
    {
        _http.Handler = (request, _) => request.EndsWith("/notes") ? Fail : Ticket();

        var outcome = await Send();

        Assert.True(outcome.Complete);
        var requests = _http.Requests.Select(r => r.Request).ToList();
        // The note carrying part two is tried three times before the service falls back to a
        // follow-up ticket.
        Assert.Equal(3, requests.Count(r => r.EndsWith("/notes")));
        var followUp = _http.Requests.Last();
        Assert.Equal("POST /api/v2/tickets", followUp.Request);
        Assert.Contains("Help (part 2/2)", followUp.Body);
        Assert.Equal(new[] { "logs.zip.002" }, Attachments(followUp.Body));
    }

    [Fact]
    public async Task FollowUpThatFailsToo_StopsAndPostsTheIncompleteNote()
    {
        var tickets = 0;
        // The first ticket post succeeds, and every later ticket or note fails, so part two can be
        // sent neither as a note nor as a follow-up.
        _http.Handler = (request, _) => request.EndsWith("/notes") ? Fail : ++tickets == 1 ? Ticket() : Fail;

        var outcome = await Send();

        Assert.True(outcome.Created);
        Assert.False(outcome.Complete);
        Assert.Equal(1, outcome.SentParts);
        // Progress is reported as sent/total, here 1/2, on a last request that carries no
        // attachment.
        Assert.Contains(FreshdeskService.IncompleteNote + "1/2", _http.Requests.Last().Body);
        Assert.Empty(Attachments(_http.Requests.Last().Body));
    }

    [Fact]
    public async Task NoTicketAtAll_IsNotCreated()
    {
        _http.Handler = (_, _) => Fail;

        var outcome = await Send();

        Assert.False(outcome.Created);
        // A failed first ticket ends the run after exactly one request.
        Assert.Single(_http.Requests);
    }
}
