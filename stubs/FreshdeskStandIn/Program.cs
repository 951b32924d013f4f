// Stand-in for Freshdesk, the helpdesk service, which cannot be reached here. It does what ObreMex's
// FreshdeskService uses of the Freshdesk API v2: creating a ticket and adding notes to it, with
// multipart attachments. It keeps what it receives under its data folder, one folder per ticket
// (fields.json and attachments/), with notes/N inside it, so that a run can be checked.
// Start: dotnet run --project stubs/FreshdeskStandIn -- --urls http://127.0.0.1:5080 --data <folder>
using System.Text.Encodings.Web;
using System.Text.Json;

const long MaxAttachmentBytes = 20 * 1024 * 1024;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
var app = builder.Build();

var dataDir = Path.GetFullPath(app.Configuration["data"] ?? "freshdesk-data");
Directory.CreateDirectory(dataDir);
var lastTicketId = Directory.GetDirectories(dataDir)
    .Select(d => long.TryParse(Path.GetFileName(d), out var id) ? id : 0).DefaultIfEmpty(0).Max();

// Freshdesk takes an API key as the user name of Basic authorization
static bool Authorized(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var value &&
    value.StartsWith("Basic ", StringComparison.Ordinal) && value.Length > "Basic ".Length;

// Validates the form and keeps its fields and attachments in the folder; null when it is kept
static async Task<IResult?> Keep(HttpRequest request, string folder)
{
    if (!Authorized(request))
        return Results.Json(new { code = "invalid_credentials", message = "You have to be logged in to perform this action." }, statusCode: 401);
    if (!request.HasFormContentType)
        return Results.Json(new { description = "Validation failed", errors = new[] { new { message = "multipart form expected" } } }, statusCode: 400);

    var form = await request.ReadFormAsync();
    if (form.Files.Sum(f => f.Length) > MaxAttachmentBytes)
        return Results.Json(new { description = "Validation failed", errors = new[] { new { field = "attachments", message = "It should not be larger than 20MB" } } }, statusCode: 400);

    var attachments = Path.Combine(folder, "attachments");
    Directory.CreateDirectory(attachments);
    var fields = form.ToDictionary(f => f.Key, f => f.Value.ToString());
    await File.WriteAllTextAsync(Path.Combine(folder, "fields.json"),
        JsonSerializer.Serialize(fields, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    foreach (var file in form.Files)
    {
        await using var target = File.Create(Path.Combine(attachments, Path.GetFileName(file.FileName)));
        await file.CopyToAsync(target);
    }
    return null;
}

app.MapPost("/api/v2/tickets", async (HttpRequest request) =>
{
    var id = Interlocked.Increment(ref lastTicketId);
    var folder = Path.Combine(dataDir, id.ToString());
    if (await Keep(request, folder) is { } refused)
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        return refused;
    }
    Console.WriteLine($"ticket {id}: {Directory.GetFiles(Path.Combine(folder, "attachments")).Length} attachment(s)");
    return Results.Json(new { id, status = 2, priority = 1 }, statusCode: 201);
});

app.MapPost("/api/v2/tickets/{id:long}/notes", async (long id, HttpRequest request) =>
{
    var ticket = Path.Combine(dataDir, id.ToString());
    if (!Directory.Exists(ticket))
        return Results.Json(new { code = "access_denied", message = "Ticket not found" }, statusCode: 404);

    var notes = Path.Combine(ticket, "notes");
    Directory.CreateDirectory(notes);
    var number = Directory.GetDirectories(notes).Length + 1;
    var folder = Path.Combine(notes, number.ToString());
    if (await Keep(request, folder) is { } refused)
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        return refused;
    }
    Console.WriteLine($"ticket {id}: note {number}");
    return Results.Json(new { id = number, ticket_id = id, @private = true }, statusCode: 201);
});

app.Run();
