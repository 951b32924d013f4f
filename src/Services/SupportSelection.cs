namespace ObreMex.Services;

/// <summary>
/// Pure log file selection for the Support form (no UI, no I/O decisions of its
/// own beyond reading the file attributes, which the caller could do too).
/// </summary>
public static class SupportSelection
{
    /// <summary>
    /// Total packed size targeted by the default preselection and the bundle indicator
    /// (ten bundle parts).
    /// </summary>
    public const long DefaultBundleBytes = 10L * SupportBundle.MaxPartBytes;

    /// <summary>
    /// Assumed compression ratio of raw logs. Used only for the default
    /// preselection and the size estimate; an archive is counted raw.
    /// </summary>
    public const int LogCompressionRatio = 10;

    /// <summary>
    /// Files that already carry their own compression; on the packed-size
    /// estimate they count raw.
    /// </summary>
    public static bool IsArchive(string path)
    {
        var extension = Path.GetExtension(path);
        return extension.Equals(".zip", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".7z", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".rar", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".gz", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Estimated size inside the archive. Used only for the default
    /// preselection heuristic and the bundle indicator - the ticket decision
    /// is made on the actual bundle.
    /// </summary>
    public static long PackedSizeEstimate(string path, long length) =>
        IsArchive(path) ? length : length / LogCompressionRatio;

    /// <summary>
    /// A file that does not exist is counted as 0 bytes with DateTime.MinValue. Among archives it
    /// therefore sorts last.
    /// </summary>
    public readonly record struct Candidate(string Path, long Length, DateTime LastWrite)
    {
        public static Candidate Of(string path)
        {
            var fi = new FileInfo(path);
            return new Candidate(path, fi.Exists ? fi.Length : 0L, fi.Exists ? fi.LastWriteTime : DateTime.MinValue);
        }
    }

    /// <summary>
    /// Default preselection within the budget: raw logs always go in, counted
    /// at their estimated packed size; archives go in greedily from the newest
    /// down while the estimate stays within the budget, folder-coherent: once
    /// a folder has an archive left out, the rest of that folder stays out.
    /// </summary>
    public static HashSet<string> Defaults(IEnumerable<Candidate> files, long budget = DefaultBundleBytes)
    {
        var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var archives = new List<Candidate>();
        long estimated = 0;
        foreach (var f in files)
        {
            if (IsArchive(f.Path)) archives.Add(f);
            else
            {
                selected.Add(f.Path);
                // Raw logs go in even if they alone exceed the budget, so the budget limits
                // archives only. For example, 30 MB of raw logs counts as 3 MB.
                estimated += PackedSizeEstimate(f.Path, f.Length);
            }
        }

        var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Newest first, so the most recent archives take the budget before older ones.
        foreach (var f in archives.OrderByDescending(a => a.LastWrite))
        {
            // Paths without a directory are grouped together under "".
            var folder = Path.GetDirectoryName(f.Path) ?? "";
            // Once an archive does not fit, its folder closes. Example: with a budget of 100 and
            // an estimate of 90, a newest archive of 20 in folder A is left out. An older archive
            // of 5 in A is then also left out, although 95 would fit.
            if (excluded.Contains(folder) || estimated + f.Length > budget)
                excluded.Add(folder);
            else
            {
                selected.Add(f.Path);
                // Archives count at full length, as in PackedSizeEstimate.
                estimated += f.Length;
            }
        }

        return selected;
    }
}
