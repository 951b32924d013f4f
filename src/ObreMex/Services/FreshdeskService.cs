/*
 * Files support requests over the Freshdesk REST API and gathers the material that goes into them.
 * CreateTicketWithBundle has SupportBundle split a log bundle into parts, creates a ticket
 * carrying the first part through CreateTicketReturningId, and then posts each later part as a
 * private note through PostNoteWithRetry and PostNote, falling back to extra tickets when a note
 * keeps failing. Both request paths share one HttpClient and rebuild the Basic authorization value
 * from the masked key on every call. GetLogFiles collects recent log and archive paths from fixed
 * folders and from MCM install folders found in the registry. GenerateSystemInfo renders an HTML
 * summary of the machine and its devices for a ticket description. Request failures are logged and
 * returned as 0, -1 or false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using Serilog;
using ObreMex.Models;

namespace ObreMex.Services;

public class FreshdeskService
{
    /// <summary>
    /// The environment variable is read once, when the type is initialized, so changing it later
    /// has no effect on a running process.
    /// </summary>
    private static readonly string FreshdeskDomain = Environment.GetEnvironmentVariable("OBREMEX_FRESHDESK_URL") ?? "https://helpdesk.example";
    private const string ApiEndpoint = "/api/v2/tickets";
    private const int NoteAttempts = 3;
    private const int MaxFollowUpTickets = 3;
    public const string IncompleteNote = "The log bundle was not uploaded completely, parts sent: ";
    private static readonly byte[] XorKey = Encoding.UTF8.GetBytes("XOR_KEY_PLACEHOLDER");
    /// <summary>
    /// The key is kept XOR-masked in memory and is unmasked only briefly inside each request
    /// method.
    /// </summary>
    private static readonly byte[] ObfuscatedKey = ObfuscateKey("YOUR_FRESHDESK_API_KEY");
    private static readonly TimeSpan NoteRetryPause = TimeSpan.FromSeconds(5);

    private readonly HttpClient _httpClient;

    public FreshdeskService()
    {
        _httpClient = new HttpClient();
        // The timeout applies to each request as a whole, including the upload of a full
        // attachment part.
        _httpClient.Timeout = TimeSpan.FromMinutes(15);
    }

    /// <summary>
    /// Each byte is XORed with the mask byte at position i modulo the mask length, so a mask
    /// shorter than the key repeats.
    /// </summary>
    private static byte[] ObfuscateKey(string key)
    {
        var bytes = Encoding.UTF8.GetBytes(key);
        var result = new byte[bytes.Length];
        for (int i = 0; i < bytes.Length; i++)
            result[i] = (byte)(bytes[i] ^ XorKey[i % XorKey.Length]);
        return result;
    }

    private static string DeobfuscateKey(byte[] obfuscated)
    {
        var result = new byte[obfuscated.Length];
        for (int i = 0; i < obfuscated.Length; i++)
            result[i] = (byte)(obfuscated[i] ^ XorKey[i % XorKey.Length]);
        return Encoding.UTF8.GetString(result);
    }

    /// <summary>
    /// Create a Freshdesk ticket with the log bundle. A bundle over the 20 MB ticket limit is
    /// split: part 1 rides with the ticket, and part 2+ follow up as notes, each with retries
    /// (<see cref="SupportBundle"/>).
    /// </summary>
    /// <remarks>
    /// A part whose note still fails after all retries is sent on a fresh ticket instead
    /// (at most <see cref="MaxFollowUpTickets"/> of them). If that fails too, the upload stops
    /// and a private note records how many parts got through.
    /// </remarks>
    public async Task<TicketOutcome> CreateTicketWithBundle(string email, string subject, string description,
        string bundlePath, string bundleName, string tempDir, IProgress<(int part, int total)> progress = null)
    {
        // A null path is passed as an empty string. Prepare's plan supplies the ticket's files,
        // the note files, the part count and the extra description text.
        var plan = SupportBundle.Prepare(bundlePath ?? "", bundleName, tempDir, SupportBundle.MaxPartBytes);

        try
        {
            var ticketId = await CreateTicketReturningId(email, subject, description + plan.Description, plan.TicketFiles);
            // An id of 0 means no ticket exists, so the outcome reports nothing sent and Created
            // is false.
            if (ticketId == 0) return new TicketOutcome(0, plan.TotalParts, 0);   // not even attachment 1 got through

            var sentParts = 1;                                                    // attachment 1 rode with the ticket
            // A -1 id stops here only when the bundle was split. An unsplit bundle carries on to
            // the loop.
            if (ticketId < 0 && plan.IsSplit)
            {
                // We know the ticket exists but not how to address it, so the tail cannot be
                // attached to it; the summary still says "1/N".
                Log.Error("Freshdesk ticket created without a readable id, {Parts} part(s) not uploaded",
                    plan.NoteFiles.Count);
                return new TicketOutcome(ticketId, plan.TotalParts, sentParts);
            }

            var followUps = 0;
            // Parts are sent strictly in order, and the first part that cannot be delivered ends
            // the loop. For example, with 4 parts, if part 2 is sent but part 3 fails both as a
            // note and as a follow-up ticket, the incomplete note reads 2/4 and the outcome has
            // SentParts 2.
            for (var i = 0; i < plan.NoteFiles.Count; i++)
            {
                var partNumber = i + 2;                              // attachment 1 went with the ticket
                progress?.Report((partNumber, plan.TotalParts));

                var body = $"Attachment part {partNumber}/{plan.TotalParts}: {Path.GetFileName(plan.NoteFiles[i])}";
                var ok = await PostNoteWithRetry(ticketId, body, plan.NoteFiles[i]);

                // A follow-up ticket counts as success for any nonzero id, including -1. The
                // counter is shared across all parts, so only the first three failing parts can
                // get one.
                if (!ok && followUps < MaxFollowUpTickets)
                {
                    followUps++;
                    ok = await CreateTicketReturningId(email,
                        $"{subject} (part {partNumber}/{plan.TotalParts})",
                        $"Continuation of ticket #{ticketId}.",
                        new List<string> { plan.NoteFiles[i] }) != 0;
                }

                if (!ok)
                {
                    Log.Error("Freshdesk upload stopped at part {Part} of {Parts}, ticket {Ticket}",
                        partNumber, plan.TotalParts, ticketId);
                    // This closing note is tried once, without retries, and its result is ignored.
                    await PostNote(ticketId, $"{IncompleteNote}{sentParts}/{plan.TotalParts}", null);
                    break;
                }

                sentParts++;
                // A delivered part is removed at once. Whatever remains in TempFiles is still
                // cleared in the finally block, whether the method returns normally or throws.
                TryDelete(plan.NoteFiles[i]);
            }
            return new TicketOutcome(ticketId, plan.TotalParts, sentParts);
        }
        finally
        {
            foreach (var f in plan.TempFiles) TryDelete(f);
        }
    }

    /// <summary>
    /// Only IO and access errors are swallowed. Any other exception still propagates to the caller.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Posts the note up to <see cref="NoteAttempts"/> times, pausing
    /// <see cref="NoteRetryPause"/> between attempts.
    /// </summary>
    private async Task<bool> PostNoteWithRetry(long ticketId, string body, string attachmentPath)
    {
        // With three attempts, the worst case waits twice for NoteRetryPause, because there is no
        // pause after the last attempt.
        for (var attempt = 1; attempt <= NoteAttempts; attempt++)
        {
            if (await PostNote(ticketId, body, attachmentPath)) return true;
            if (attempt < NoteAttempts) await Task.Delay(NoteRetryPause);
        }
        return false;
    }

    public async Task<bool> PostNote(long ticketId, string body, string attachmentPath)
    {
        try
        {
            var key = DeobfuscateKey(ObfuscatedKey);
            // Basic auth is built from the key as the user name and a literal X as the password,
            // Base64-encoded.
            var authValue = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{key}:X"));

            using var content = new MultipartFormDataContent();

            content.Add(new StringContent(body), "body");
            // Every note is sent with private set to true, including the part notes and the
            // incomplete-upload note.
            content.Add(new StringContent("true"), "private");

            // Unlike ticket creation, a note attachment has no existence or size check. A missing
            // file throws, which is caught below and reported as false.
            if (attachmentPath != null)
            {
                byte[] fileBytes;
                // The file is opened with FileShare.ReadWrite so it can be read while another
                // process still writes to it. It is then buffered entirely in memory.
                using (var fs = new FileStream(attachmentPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var ms = new MemoryStream((int)fs.Length))
                {
                    await fs.CopyToAsync(ms);
                    fileBytes = ms.ToArray();
                }
                var fileContent = new ByteArrayContent(fileBytes);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                content.Add(fileContent, "attachments[]", Path.GetFileName(attachmentPath));
            }

            using var request = new HttpRequestMessage(HttpMethod.Post,
                $"{FreshdeskDomain}{ApiEndpoint}/{ticketId}/notes");
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authValue);
            request.Content = content;

            var response = await _httpClient.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                Log.Information("Freshdesk ticket {Ticket}: {Note}", ticketId, body);
                return true;
            }
            else
            {
                var responseBody = await response.Content.ReadAsStringAsync();
                Log.Error("Freshdesk note error for ticket {Ticket}: {Status} - {Body}",
                    ticketId, response.StatusCode, responseBody);
                return false;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to add a note to ticket {Ticket}", ticketId);
            return false;
        }
    }
    /// <summary>
    /// Returns true only for a positive id, so a ticket that was created with an unreadable id (-1)
    /// still yields false here.
    /// </summary>
    public async Task<bool> CreateTicket(string email, string subject, string description,
        List<string> attachmentPaths = null)
    {
        return await CreateTicketReturningId(email, subject, description, attachmentPaths) > 0;
    }

    /// <summary>
    /// The created ticket's id: 0 when no ticket was created at all, -1 when a ticket was
    /// created but its id could not be read back (so nothing can be attached to it).
    /// </summary>
    private async Task<long> CreateTicketReturningId(string email, string subject, string description,
        List<string> attachmentPaths = null)
    {
        try
        {
            var key = DeobfuscateKey(ObfuscatedKey);
            var authValue = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{key}:X"));

            using var content = new MultipartFormDataContent();

            content.Add(new StringContent(email), "email");
            content.Add(new StringContent(subject), "subject");
            content.Add(new StringContent(description), "description");
            // The status and priority values are sent as fixed form fields on every ticket.
            content.Add(new StringContent("2"), "status");
            content.Add(new StringContent("1"), "priority");

            if (attachmentPaths != null)
            {
                // Paths that do not exist are skipped silently.
                foreach (var path in attachmentPaths.Where(File.Exists))
                {
                    var fileInfo = new FileInfo(path);
                    // The limit is 20 × 1024 × 1024 = 20,971,520 bytes. A larger file is left out
                    // without an error, and the ticket is still created without it.
                    if (fileInfo.Length > 20 * 1024 * 1024)
                        continue;

                    byte[] fileBytes;
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var ms = new MemoryStream((int)fs.Length))
                    {
                        await fs.CopyToAsync(ms);
                        fileBytes = ms.ToArray();
                    }
                    var fileContent = new ByteArrayContent(fileBytes);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    content.Add(fileContent, "attachments[]", fileInfo.Name);
                }
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, FreshdeskDomain + ApiEndpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authValue);
            request.Content = content;

            var response = await _httpClient.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                // A success status with a body whose id cannot be read yields -1 instead of 0, so
                // the caller knows a ticket exists.
                var ticketId = ExtractTicketId(await response.Content.ReadAsStringAsync());
                Log.Information("Freshdesk ticket {Ticket} created successfully for {Email}", ticketId, email);
                return ticketId;
            }
            else
            {
                var responseBody = await response.Content.ReadAsStringAsync();
                Log.Error("Freshdesk API error: {Status} - {Body}", response.StatusCode, responseBody);
                return 0;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to create Freshdesk ticket");
            return 0;
        }
    }

    /// <summary>A Freshdesk ticket id is numeric; -1 means the response had none.</summary>
    private static long ExtractTicketId(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("id", out var id) && id.TryGetInt64(out var value))
                return value;
        }
        catch { }
        return -1;
    }

    public List<string> GetLogFiles()
    {
        var logFiles = new List<string>();

        // Each of the three log folders contributes at most its 3 newest .log and 3 newest .zip
        // files by last write time, which is 18 paths at most.
        var managerLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Talmetia", "Logs", "manager");
        if (Directory.Exists(managerLogPath))
        {
            logFiles.AddRange(Directory.GetFiles(managerLogPath, "*.log")
                .OrderByDescending(f => File.GetLastWriteTime(f)).Take(3));
            logFiles.AddRange(Directory.GetFiles(managerLogPath, "*.zip")
                .OrderByDescending(f => File.GetLastWriteTime(f)).Take(3));
        }

        var driverLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Talmetia", "Logs", "driver");
        if (Directory.Exists(driverLogPath))
        {
            logFiles.AddRange(Directory.GetFiles(driverLogPath, "*.log")
                .OrderByDescending(f => File.GetLastWriteTime(f)).Take(3));
            logFiles.AddRange(Directory.GetFiles(driverLogPath, "*.zip")
                .OrderByDescending(f => File.GetLastWriteTime(f)).Take(3));
        }

        var brokerLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Talmetia", "Logs", "broker");
        if (Directory.Exists(brokerLogPath))
        {
            logFiles.AddRange(Directory.GetFiles(brokerLogPath, "*.log")
                .OrderByDescending(f => File.GetLastWriteTime(f)).Take(3));
            logFiles.AddRange(Directory.GetFiles(brokerLogPath, "*.zip")
                .OrderByDescending(f => File.GetLastWriteTime(f)).Take(3));
        }

        var now = DateTime.Now;
        var currentMonth = now.ToString("yyyy-MM");
        // AddMonths crosses year boundaries, so in January the previous month string carries the
        // prior year.
        var previousMonth = now.AddMonths(-1).ToString("yyyy-MM");

        var mcmTempDirs = GetMcmTempDirectories();

        foreach (var mcmTempDir in mcmTempDirs)
        {
            foreach (var fileName in new[] { "Logfile.log", "CardReader.log" })
            {
                var filePath = Path.Combine(mcmTempDir, fileName);
                // Plain log files count only if they were last written in the current calendar
                // month in local time. Archives are matched instead by a yyyy-MM stamp in their
                // name covering this month or the previous one.
                if (File.Exists(filePath) &&
                    File.GetLastWriteTime(filePath).Year == now.Year &&
                    File.GetLastWriteTime(filePath).Month == now.Month)
                {
                    logFiles.Add(filePath);
                }
            }

            foreach (var zipFile in Directory.GetFiles(mcmTempDir, "*.zip"))
            {
                var name = Path.GetFileName(zipFile);
                if (name.Contains(currentMonth) || name.Contains(previousMonth))
                    logFiles.Add(zipFile);
            }
        }

        var driverInstallLogPaths = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "Talmetia", "CardHotelDriver", "install.log"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Talmetia", "CardHotelDriver", "install.log")
        };
        // The ProgramFilesX86 location is checked first, and only the first install.log found is
        // added.
        foreach (var p in driverInstallLogPaths)
        {
            if (File.Exists(p))
            {
                logFiles.Add(p);
                break;
            }
        }

        // Distinct compares paths as exact, case-sensitive strings.
        return logFiles.Distinct().ToList();
    }

    // MCM is installed under its distributor's name: the known distributors are looked up
    // first, then any product key under SOFTWARE whose name looks like an MCM.
    private static List<string> GetMcmTempDirectories()
    {
        var dirs = new List<string>();

        // Trims trailing separators before appending Temp, and adds a folder only if it exists and
        // is not already listed, ignoring case. This keeps the two registry views from producing
        // duplicate entries.
        void AddIfExists(string? installDir)
        {
            if (string.IsNullOrWhiteSpace(installDir)) return;
            var tempDir = Path.Combine(installDir.TrimEnd('\\', '/'), "Temp");
            if (Directory.Exists(tempDir) && !dirs.Contains(tempDir, StringComparer.OrdinalIgnoreCase))
                dirs.Add(tempDir);
        }

        var defaultDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "RDUManager Files");
        AddIfExists(defaultDir);

        var mcmNames = new[]
        {
            ("Fleet ZensaTix", "FleetZensaTix CompanyCardDriver"),
            ("BRIBERIO Electronics", "TalmeTia - RDU Multi Company Manager"),
            ("Almero", "RDU Multi Company Manager"),
            ("VellaRen DATA", "RDU Multi Company Card Manager Software"),
        };

        // Both registry views are scanned, so entries stored for 64-bit and for 32-bit installs
        // are both found.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);

                foreach (var (distributor, product) in mcmNames)
                {
                    try
                    {
                        using var key = baseKey.OpenSubKey($@"SOFTWARE\{distributor}\{product}");
                        // GetValue(null) reads the key's default value, which is taken as the
                        // install folder.
                        AddIfExists(key?.GetValue(null) as string);
                    }
                    catch { }
                }

                try
                {
                    using var software = baseKey.OpenSubKey("SOFTWARE");
                    if (software != null)
                    {
                        foreach (var subKeyName in software.GetSubKeyNames())
                        {
                            // These subkeys are skipped because they are not distributor keys.
                            if (subKeyName.Equals("Microsoft", StringComparison.OrdinalIgnoreCase) ||
                                subKeyName.Equals("Classes", StringComparison.OrdinalIgnoreCase) ||
                                subKeyName.Equals("WOW6432Node", StringComparison.OrdinalIgnoreCase))
                                continue;
                            // Each key is read inside its own try, so one unreadable key does not
                            // stop the scan of the others.
                            try
                            {
                                using var distKey = software.OpenSubKey(subKeyName);
                                if (distKey == null) continue;
                                foreach (var prodName in distKey.GetSubKeyNames())
                                {
                                    if (prodName.IndexOf("Multi Company", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        prodName.IndexOf("CompanyCardDriver", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        prodName.IndexOf("Company Card Manager", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        try
                                        {
                                            using var prodKey = distKey.OpenSubKey(prodName);
                                            AddIfExists(prodKey?.GetValue(null) as string);
                                        }
                                        catch { }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "MCM registry generic scan failed for view {View}", view);
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "MCM registry scan failed for view {View}", view);
            }
        }

        return dirs;
    }

    /// <summary>
    /// The devices list must not be null, since its Count is read directly.
    /// </summary>
    public string GenerateSystemInfo(List<CardHotelDevice> devices)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<h3>System Information</h3>");
        sb.AppendLine($"<p><b>OS:</b> {Environment.OSVersion}</p>");
        sb.AppendLine($"<p><b>App Version:</b> {typeof(FreshdeskService).Assembly.GetName().Version}</p>");
        sb.AppendLine($"<p><b>Driver Version:</b> {ProxyInstallChecker.GetInstalledVersion() ?? "Not installed"}</p>");
        sb.AppendLine($"<p><b>Date:</b> {DateTime.Now:yyyy-MM-dd HH:mm:ss}</p>");

        if (devices.Count > 0)
        {
            sb.AppendLine("<h3>Connected Card Hotels</h3>");
            sb.AppendLine("<ul>");
            foreach (var d in devices)
            {
                sb.AppendLine($"<li><b>{d.DisplayName}</b>");
                sb.AppendLine($"<br/>DeviceId: {d.DeviceId}");
                sb.AppendLine($"<br/>FW: {d.FirmwareVersion}");
                sb.AppendLine($"<br/>COM: {d.ComPort}, Drive: {d.DriveLetter}");
                sb.AppendLine($"<br/>Online: {d.IsOnline}, Proxy: {d.ProxyActive}");
                // This shows the number of slots holding a card over the total number of slots.
                sb.AppendLine($"<br/>Cards: {d.Slots.Count(s => s.HasCard)}/{d.Slots.Count}");
                sb.AppendLine("</li>");
            }
            sb.AppendLine("</ul>");
        }
        else
        {
            sb.AppendLine("<p>No Card Hotels detected.</p>");
        }

        return sb.ToString();
    }

    /// <summary>
    /// PartCount is the total number of parts and SentParts the number delivered. Created is also
    /// true for the -1 id. Complete holds when every part went through; an unsplit bundle counts as
    /// complete after its single ticket, because SentParts is 1 and PartCount is 1.
    /// </summary>
    public sealed record TicketOutcome(long TicketId, int PartCount, int SentParts)
    {
        public bool Created => TicketId != 0;
        public bool Complete => SentParts >= PartCount;
    }
}
