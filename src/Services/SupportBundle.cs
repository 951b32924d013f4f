/*
 * Prepares a log archive for a support ticket. Prepare attaches a file that fits in one part as it
 * is. A larger file is cut into numbered parts by Split, and WriteCrcFile records the file's name,
 * size and checksum. The returned Plan puts the first part and the .crc file on the ticket and
 * later parts in NoteFiles, and lists every file it created in the temp folder. Crc32 looks up
 * each byte in the table that CreateTable builds once.
 */
using System.IO;

namespace ObreMex.Services;

public static class SupportBundle
{
    // Largest attachment size per part; Base64 encoding grows it by about a third
    public const long MaxPartBytes = 18 * 1024 * 1024;

    public sealed class Plan
    {
        public List<string> TicketFiles { get; } = new();
        public List<string> NoteFiles { get; } = new();
        public List<string> TempFiles { get; } = new();
        public string Description { get; set; } = "";
        /// <summary>
        /// Counts the ticket's first part plus each note part, so 3 note files give 4, and an
        /// unsplit plan gives 1.
        /// </summary>
        public int TotalParts => 1 + NoteFiles.Count;
        public bool IsSplit => NoteFiles.Count > 0;
    }

    /// <summary>
    /// Rounds up: 40 MiB with 18 MiB parts gives (40+17)/18 = 3, and any size up to partBytes, zero
    /// included, gives 1.
    /// </summary>
    public static int PartCountOf(long bytes, long partBytes = MaxPartBytes) =>
        bytes <= partBytes ? 1 : (int)((bytes + partBytes - 1) / partBytes);

    // Attaches the archive as-is while it fits, otherwise splits it into
    // .NNN parts plus a .crc file
    public static Plan Prepare(string bundlePath, string bundleName, string tempDir, long partBytes = MaxPartBytes)
    {
        var plan = new Plan();
        // A null, empty or missing path returns an empty plan with no files to attach.
        if (string.IsNullOrEmpty(bundlePath) || !File.Exists(bundlePath)) return plan;

        var info = new FileInfo(bundlePath);
        // A file exactly partBytes long still goes as one attachment.
        if (info.Length <= partBytes)
        {
            plan.TicketFiles.Add(bundlePath);
            return plan;
        }

        var parts = Split(bundlePath, bundleName, tempDir, partBytes);
        plan.TempFiles.AddRange(parts);
        // parts[0] always exists here, because the file is longer than partBytes and so yields at
        // least two parts.
        plan.TicketFiles.Add(parts[0]);

        var crc = WriteCrcFile(bundlePath, bundleName, tempDir);
        plan.TempFiles.Add(crc);
        plan.TicketFiles.Add(crc);

        for (int i = 1; i < parts.Count; i++)
            plan.NoteFiles.Add(parts[i]);

        plan.Description = $"<p><b>The log bundle {bundleName} is split into {plan.TotalParts} parts; parts 2 and up are " +
                           $"attached as private notes on this ticket. Download all parts and {bundleName}.crc into one folder, then open " +
                           $"{bundleName}.001 with 7-Zip, or join the parts with Total Commander (Files / Combine files), which also checks them against the .crc.</b></p>";
        return plan;
    }

    // Byte-exact binary split - joining the .001, .002, ... files in order
    // reproduces the original archive bit for bit
    public static List<string> Split(string sourcePath, string bundleName, string tempDir, long partBytes = MaxPartBytes)
    {
        var parts = new List<string>();
        Directory.CreateDirectory(tempDir);
        var buf = new byte[64 * 1024];

        using var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Each pass writes one part; 40 MiB with 18 MiB parts gives parts of 18, 18 and 4 MiB.
        while (src.Position < src.Length)
        {
            // Three-digit suffixes give .001 to .999; a 1000th part would get a four-digit suffix.
            var part = Path.Combine(tempDir, $"{bundleName}.{parts.Count + 1:000}");
            parts.Add(part);

            long remaining = partBytes;
            // The using declaration sits inside the loop, so each part is closed before the next
            // one opens.
            using var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None);
            while (remaining > 0)
            {
                int want = (int)Math.Min(buf.Length, remaining);
                int read = src.Read(buf, 0, want);
                // A short source ends the last part early instead of padding it.
                if (read <= 0) break;
                dst.Write(buf, 0, read);
                remaining -= read;
            }
        }
        return parts;
    }

    public static string WriteCrcFile(string sourcePath, string bundleName, string tempDir)
    {
        Directory.CreateDirectory(tempDir);
        var crcPath = Path.Combine(tempDir, bundleName + ".crc");
        var info = new FileInfo(sourcePath);

        var crc = new System.Text.StringBuilder();
        crc.Append("filename=").Append(bundleName).Append("\r\n");
        crc.Append("size=").Append(info.Length).Append("\r\n");
        // Reads the whole source a second time, independently of Split, and writes the checksum as
        // 8 uppercase hex digits.
        crc.Append("crc32=").Append(Crc32(sourcePath).ToString("X8")).Append("\r\n");
        File.WriteAllText(crcPath, crc.ToString(), System.Text.Encoding.ASCII);
        return crcPath;
    }

    public static uint Crc32(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Starts at all ones and inverts the result at the end, with bytes processed least
        // significant bit first.
        uint crc = 0xFFFFFFFF;
        var buf = new byte[64 * 1024];
        int read;
        while ((read = stream.Read(buf, 0, buf.Length)) > 0)
        {
            for (int i = 0; i < read; i++)
                crc = (crc >> 8) ^ Table[(crc ^ buf[i]) & 0xFF];
        }
        return crc ^ 0xFFFFFFFF;
    }

    private static readonly uint[] Table = CreateTable();

    private static uint[] CreateTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            table[i] = c;
        }
        return table;
    }
}
