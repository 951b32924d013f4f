/*
 * Shows a support dialog that collects an email, subject, description and a checked list of log
 * files, then zips the checked files and sends them with a ticket through FreshdeskService. The
 * constructor builds every control; PopulateLogFiles pre-checks the default files, and each check
 * change recomputes the size and estimated part count shown beside the buttons. On submit,
 * OnSubmitClick validates the fields and saves the email to settings. It then awaits
 * PrepareAttachments, which writes one zip into a fresh temp directory, and awaits the upload
 * while reporting part-by-part progress. Its finally block always hands the zip to
 * CleanupTempFiles, whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ObreMex.Models;
using ObreMex.Resources;
using ObreMex.Services;

namespace ObreMex.Forms;

public class SupportForm : Form
{
    /// <summary>
    /// Created by this form's own constructor; it supplies the log list, the system info text and
    /// the ticket upload.
    /// </summary>
    private readonly FreshdeskService _freshdeskService;
    /// <summary>
    /// Holds the persisted SupportEmail, which pre-fills the email box and is written back on each
    /// submit attempt.
    /// </summary>
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Used for the subject suffix, which comes from the first device only, and passed whole to
    /// GenerateSystemInfo.
    /// </summary>
    private readonly List<CardHotelDevice> _devices;
    
    private TextBox _emailTextBox = null!;
    private TextBox _subjectTextBox = null!;
    private TextBox _descriptionTextBox = null!;
    private CheckedListBox _logFilesListBox = null!;
    private Button _checkAllButton = null!;
    private Button _uncheckAllButton = null!;
    private Button _browseButton = null!;
    private Button _submitButton = null!;
    private Button _cancelButton = null!;
    private ProgressBar _progressBar = null!;
    private Label _statusLabel = null!;
    private Label _fileSizeLabel = null!;
    /// <summary>
    /// Records paths added through Browse that were not already in the list, in the order they were
    /// picked.
    /// </summary>
    private readonly List<string> _userAddedFiles = new List<string>();

    public SupportForm(SettingsService settingsService, List<CardHotelDevice> devices)
    {
        _settingsService = settingsService;
        _devices = devices;
        _freshdeskService = new FreshdeskService();
        
        InitializeComponents();
    }

    private void InitializeComponents()
    {
        Text = Strings.SupportTitle;
        Size = new System.Drawing.Size(570, 680);
        MinimumSize = new System.Drawing.Size(570, 580);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        // Running vertical cursor for the layout: each label takes 22 px before its field, and
        // single-line fields take 30 px before the next label.
        int yPos = 15;

        // Email field
        var emailLabel = new Label 
        { 
            Text = Strings.SupportEmailLabel, 
            Location = new System.Drawing.Point(15, yPos), 
            AutoSize = true 
        };
        Controls.Add(emailLabel);
        
        yPos += 22;
        _emailTextBox = new TextBox 
        { 
            Location = new System.Drawing.Point(15, yPos), 
            Width = 500,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Text = _settingsService.Settings.SupportEmail
        };
        Controls.Add(_emailTextBox);

        yPos += 30;

        // Subject field
        var subjectLabel = new Label 
        { 
            Text = Strings.SupportSubjectLabel, 
            Location = new System.Drawing.Point(15, yPos), 
            AutoSize = true 
        };
        Controls.Add(subjectLabel);
        
        yPos += 22;
        // With no devices the subject is just "Card Hotel Support"; otherwise the first device's
        // id is appended, e.g. "Card Hotel Support - X".
        var deviceInfo = _devices.Count > 0 ? $" - {_devices[0].DeviceId}" : "";
        _subjectTextBox = new TextBox 
        { 
            Location = new System.Drawing.Point(15, yPos), 
            Width = 500,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Text = "Card Hotel Support" + deviceInfo
        };
        Controls.Add(_subjectTextBox);

        yPos += 30;

        // Description field
        var descLabel = new Label 
        { 
            Text = Strings.SupportDescriptionLabel, 
            Location = new System.Drawing.Point(15, yPos), 
            AutoSize = true 
        };
        Controls.Add(descLabel);
        
        yPos += 22;
        _descriptionTextBox = new TextBox 
        { 
            Location = new System.Drawing.Point(15, yPos), 
            Width = 500, 
            Height = 150,
            Multiline = true,
            AcceptsReturn = true,
            ScrollBars = ScrollBars.Vertical,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(_descriptionTextBox);

        // 158 is the 150 px description height plus an 8 px gap.
        yPos += 158;

        // Log files
        var logFilesLabel = new Label 
        { 
            Text = Strings.SupportAttachLabel, 
            Location = new System.Drawing.Point(15, yPos), 
            AutoSize = true 
        };
        Controls.Add(logFilesLabel);

        yPos += 22;
        // Anchored on all four sides so the list grows with the form, while the controls below it
        // are bottom-anchored and move down instead.
        _logFilesListBox = new CheckedListBox 
        { 
            Location = new System.Drawing.Point(15, yPos), 
            Width = 500,
            Height = 130,
            CheckOnClick = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        // ItemCheck fires before the check value is updated, so update total size
        // after the selection change has been processed
        _logFilesListBox.ItemCheck += (_, _) => { if (IsHandleCreated) BeginInvoke(new Action(UpdateFileSizeLabel)); };
        // Items are filled before the form has a handle, so the ItemCheck handler above skips
        // them; the explicit UpdateFileSizeLabel call further down covers that initial state.
        PopulateLogFiles();
        Controls.Add(_logFilesListBox);

        // Check All / Uncheck All / Browse buttons
        _checkAllButton = new Button
        {
            Text = Strings.SupportCheckAll,
            Location = new System.Drawing.Point(15, yPos + 135),
            Width = 80,
            Height = 25,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        _checkAllButton.Click += (_, _) => SetAllChecked(true);
        Controls.Add(_checkAllButton);

        _uncheckAllButton = new Button
        {
            Text = Strings.SupportUncheckAll,
            Location = new System.Drawing.Point(100, yPos + 135),
            Width = 85,
            Height = 25,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        _uncheckAllButton.Click += (_, _) => SetAllChecked(false);
        Controls.Add(_uncheckAllButton);

        _browseButton = new Button
        {
            Text = Strings.SupportBrowse,
            Location = new System.Drawing.Point(195, yPos + 135),
            Width = 80,
            Height = 25,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        _browseButton.Click += OnBrowseClick;
        Controls.Add(_browseButton);

        _fileSizeLabel = new Label 
        { 
            Location = new System.Drawing.Point(285, yPos + 138), 
            Width = 230,
            AutoSize = false,
            Height = 20,
            ForeColor = System.Drawing.SystemColors.GrayText,
            Text = "",
            AutoEllipsis = true,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(_fileSizeLabel);
        // Gives the label its first value; without this call it would stay empty until the user
        // changes a check.
        UpdateFileSizeLabel();

        // 168 covers the 130 px list, the 5 px gap, the 25 px buttons and 8 px of spacing.
        yPos += 168;

        // Progress bar
        _progressBar = new ProgressBar 
        { 
            Location = new System.Drawing.Point(15, yPos), 
            Width = 500, 
            Height = 20,
            Style = ProgressBarStyle.Marquee,
            Visible = false,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(_progressBar);

        _statusLabel = new Label 
        { 
            Location = new System.Drawing.Point(15, yPos + 22), 
            Width = 500,
            AutoSize = false,
            Height = 20,
            Text = "",
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(_statusLabel);

        yPos += 50;

        // Submit/Cancel buttons
        _submitButton = new Button
        {
            Text = Strings.SupportSubmit,
            Location = new System.Drawing.Point(330, yPos),
            Width = 90,
            DialogResult = DialogResult.None,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right
        };
        _submitButton.Click += OnSubmitClick;
        Controls.Add(_submitButton);

        _cancelButton = new Button
        {
            Text = Strings.Cancel,
            Location = new System.Drawing.Point(425, yPos),
            Width = 90,
            DialogResult = DialogResult.Cancel,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right
        };
        Controls.Add(_cancelButton);

        // With no accept button, Enter never submits the form; Submit also has DialogResult.None
        // so clicking it cannot close the dialog before the async work ends.
        AcceptButton = null!;
        CancelButton = _cancelButton;
    }

    /// <summary>
    /// Email is validated before subject, and the first empty one gets focus. Any exception after
    /// validation lands in the catch and is shown only in the status label.
    /// </summary>
    private async void OnSubmitClick(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_emailTextBox.Text))
        {
            MessageBox.Show(Strings.SupportRequiredEmail, 
                          Strings.SupportRequiredTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _emailTextBox.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(_subjectTextBox.Text))
        {
            MessageBox.Show(Strings.SupportRequiredSubject, 
                          Strings.SupportRequiredTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _subjectTextBox.Focus();
            return;
        }

        // The checked files are captured at click time; the zip is built from this snapshot.
        var selectedFiles = GetSelectedLogFiles();

        // Show progress
        _submitButton.Enabled = false;
        _progressBar.Style = ProgressBarStyle.Marquee;
        _progressBar.Visible = true;
        _statusLabel.Text = Strings.SupportPreparing;

        string? bundlePath = null;
        try
        {
            // Save email
            _settingsService.Settings.SupportEmail = _emailTextBox.Text;
            // The email is saved before bundling, so it persists even if the zip or the upload
            // fails.
            _settingsService.Save();

            // Bundle the selected logs into a single zip
            bundlePath = await PrepareAttachments(selectedFiles);

            _statusLabel.Text = Strings.SupportSubmitting;

            // Generate system info and user description
            var systemInfo = _freshdeskService.GenerateSystemInfo(_devices);
            // The user's text is HTML-encoded before newlines become <br/>, so typed markup shows
            // as text and the inserted breaks stay real tags.
            var description = systemInfo + "<h3>User Description</h3><p>" +
                System.Net.WebUtility.HtmlEncode(_descriptionTextBox.Text).Replace("\n", "<br/>") + "</p>";

            // Report progress in the status label: total parts when known, then parts sent
            var progress = new Progress<(int sent, int total)>(p =>
            {
                _progressBar.Style = ProgressBarStyle.Continuous;
                _progressBar.Maximum = p.total;
                // Value is sent - 1, capped at total. With 3 parts, reports 1, 2 and 3 give 0, 1
                // and 2, so the bar is one step short of full while the last part is being sent.
                _progressBar.Value = Math.Min(p.sent - 1, p.total); // mark the part being sent
                _statusLabel.Text = $"{Strings.SupportSubmitting} ({p.sent}/{p.total})";
            });

            // Submit ticket
            var outcome = await _freshdeskService.CreateTicketWithBundle(
                _emailTextBox.Text,
                _subjectTextBox.Text,
                description,
                bundlePath,
                bundlePath == null ? "" : Path.GetFileName(bundlePath),
                Path.GetDirectoryName(bundlePath) ?? Path.GetTempPath(),
                progress);

            // Created with Complete false means the ticket exists but only some parts went up. The
            // message then appends IncompleteNote plus sent/total, e.g. "2/3", with a warning
            // icon, and the dialog still closes with OK.
            if (outcome.Created)
            {
                _statusLabel.Text = Strings.SupportSubmittedStatus;
                var message = Strings.SupportSuccessText;
                if (!outcome.Complete)
                {
                    message += $"\n\n{FreshdeskService.IncompleteNote}{outcome.SentParts}/{outcome.PartCount}";
                }
                MessageBox.Show(message,
                              Strings.SupportSuccessTitle, MessageBoxButtons.OK,
                              outcome.Complete ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                // On a failed ticket the form stays open with its fields intact; the finally block
                // re-enables Submit so the user can retry.
                _statusLabel.Text = Strings.SupportFailedStatus;
                MessageBox.Show(Strings.SupportFailedText,
                              Strings.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        catch (Exception ex)
        {
            _statusLabel.Text = string.Format(Strings.ErrorWithMessage, ex.Message);
        }
        finally
        {
            // The zip is removed on success, failure and exception alike. If bundling threw,
            // bundlePath is still null and PrepareAttachments has already removed its directory.
            CleanupTempFiles(bundlePath != null ? new List<string> { bundlePath } : null);
            _submitButton.Enabled = true;
            _progressBar.Visible = false;
        }
    }

    private void PopulateLogFiles()
    {
        // Every returned path is listed; only those in the computed defaults start checked.
        var logFiles = _freshdeskService.GetLogFiles();
        // Pre-select the latest timestamped tanks_report_server_* archive + the
        // rotating service logs, capped at 180 MB per batch
        var candidates = logFiles.Select(SupportSelection.Candidate.Of).ToList();
        var defaults = SupportSelection.Defaults(candidates, SupportSelection.DefaultBundleBytes);

        foreach (var filePath in logFiles)
        {
            _logFilesListBox.Items.Add(filePath, defaults.Contains(filePath));
        }
    }

    private void SetAllChecked(bool isChecked)
    {
        // Each SetItemChecked raises ItemCheck, which queues an update after the change. The
        // direct call below refreshes the label at once.
        for (var i = 0; i < _logFilesListBox.Items.Count; i++)
        {
            _logFilesListBox.SetItemChecked(i, isChecked);
        }
        UpdateFileSizeLabel();
    }

    private List<string> GetSelectedLogFiles()
    {
        var selected = new List<string>();
        foreach (var item in _logFilesListBox.CheckedItems)
        {
            // Items are added as path strings, so ToString returns the full path.
            selected.Add(item.ToString()!);
        }
        return selected;
    }

    private void OnBrowseClick(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            Title = Strings.SupportBrowseTitle,
            Multiselect = true,
            Filter = Strings.SupportFileFilter
        };

        if (dialog.ShowDialog() == DialogResult.OK)
        {
            foreach (var file in dialog.FileNames)
            {
                // Paths are compared ignoring case, so a file already listed under different
                // casing is not added twice. New files start checked.
                if (!_logFilesListBox.Items.Cast<string>().Any(f => f.Equals(file, StringComparison.OrdinalIgnoreCase)))
                {
                    _logFilesListBox.Items.Add(file, true);
                    _userAddedFiles.Add(file);
                }
            }
            UpdateFileSizeLabel();
        }
    }

    private void UpdateFileSizeLabel()
    {
        // A checked file that no longer exists still counts in the file count but adds nothing to
        // the raw or packed size.
        var selectedFiles = GetSelectedLogFiles();
        long totalRawSize = 0;
        long estimatedPackedSize = 0;

        foreach (var file in selectedFiles)
        {
            if (File.Exists(file))
            {
                var rawSize = new FileInfo(file).Length;
                totalRawSize += rawSize;
                estimatedPackedSize += SupportSelection.PackedSizeEstimate(file, rawSize);
            }
        }

        var rawSizeMb = totalRawSize / (1024.0 * 1024.0);
        var text = string.Format(Strings.SupportFileCount, selectedFiles.Count, rawSizeMb);
        // The part count uses the per-file packed-size estimate rather than raw size. The "~N x M
        // MB" suffix appears only when more than one part is expected.
        var partCount = SupportBundle.PartCountOf(estimatedPackedSize, SupportBundle.MaxPartBytes);
        if (partCount > 1)
        {
            text += $" (~{partCount} x {SupportBundle.MaxPartBytes / (1024 * 1024)} MB)";
        }
        _fileSizeLabel.Text = text;
    }

    private async Task<string?> PrepareAttachments(List<string> selectedFiles)
    {
        // With no checked files no zip or temp directory is created, and the caller uploads
        // without a bundle.
        if (selectedFiles.Count == 0) return null;

        // A new GUID-named directory per call keeps repeated submissions from clashing, even
        // though the zip name only has minute precision.
        var tempDir = Path.Combine(Path.GetTempPath(), "talmetia_support_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        var zipPath = Path.Combine(tempDir, BundleFileName());

        try
        {
            // The zip is written on a thread-pool thread so the UI and the marquee keep running
            // during compression.
            await Task.Run(() =>
            {
                using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
                var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Files that vanished since they were checked are skipped silently.
                foreach (var file in selectedFiles.Where(File.Exists))
                {
                    // FileShare.ReadWrite lets a log be read while another process still has it
                    // open for writing.
                    using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // Logs are highly compressible text and get the smallest size; the
                    // tanks_report_server timestamped archives are already gzipped, stored as-is
                    var level = SupportSelection.IsArchive(file)
                        ? CompressionLevel.NoCompression
                        : CompressionLevel.Optimal;
                    // Entries use only the file name, so files from different folders can share a
                    // name; UniqueEntryName renames the later ones.
                    using var entryStream = zip.CreateEntry(UniqueEntryName(Path.GetFileName(file), usedNames), level).Open();
                    input.CopyTo(entryStream);
                }
            });
        }
        catch
        {
            // A failed zip removes its whole temp directory and rethrows, so OnSubmitClick reports
            // the error and never receives a partial bundle.
            Directory.Delete(tempDir, recursive: true);
            throw;
        }

        return zipPath;
    }

    /// <summary>Handles duplicate file names coming from different directories in one zip.</summary>
    private static string UniqueEntryName(string name, HashSet<string> usedNames)
    {
        // The set ignores case, so "App.log" then "app.log" collide too. The first keeps its name,
        // and later ones get _2, _3 and so on before the extension, e.g. app.log, app.log gives
        // app.log, app_2.log. If a real file already used app_2.log, the loop moves on to
        // app_3.log.
        if (usedNames.Add(name)) return name;
        var baseName = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        var i = 2;
        while (true)
        {
            var candidate = $"{baseName}_{i}{ext}";
            if (usedNames.Add(candidate)) return candidate;
            i++;
        }
    }

    /// <summary>
    /// Uses local time to the minute, e.g. ..._logs_2000-01-31_1405.zip for a bundle made at 14:05.
    /// </summary>
    private static string BundleFileName() => $"TalmeTia_CardHotel_logs_{DateTime.Now:yyyy-MM-dd_HHmm}.zip";

    private static void CleanupTempFiles(List<string>? files)
    {
        // A null list means no bundle was made, so there is nothing to clean.
        if (files == null) return;
        foreach (var file in files)
        {
            try
            {
                // Only files under the system temp path are deleted. Errors are swallowed so
                // cleanup never replaces the submission result.
                if (File.Exists(file) && file.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
                    File.Delete(file);
            }
            catch { /* ignore cleanup errors */ }
        }
        try
        {
            // Collects the distinct parent directories of the given files. Only ones under the
            // temp path whose name contains "talmetia_support_" are removed, and only when they
            // hold no files.
            var tempDirs = files.Where(f => !File.Exists(f))
                .Concat(files)
                .Select(Path.GetDirectoryName)
                .Distinct()
                .Where(d => d != null && d.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase) && d.Contains("talmetia_support_"));
            foreach (var dir in tempDirs)
            {
                if (Directory.Exists(dir!) && Directory.GetFiles(dir!).Length == 0)
                    Directory.Delete(dir!, recursive: true);
            }
        }
        catch { /* ignore */ }
    }
}
