/*
 * Presents a modal dialog that copies the current application settings into input controls, lets
 * the user edit them or reset them to defaults, and writes them back when OK is pressed. The
 * constructor builds the controls first and then fills them from SettingsService.Settings, because
 * loading needs the controls to exist. On OK the edited values are written into that same settings
 * object, the language is applied, the object is saved and the per-user Run registry entry is
 * updated. Logging toggles that actually changed are then passed to SharedSettingsService, and the
 * serial toggle is also sent to the pipe client in the background.
 */
using System.Diagnostics;
using Serilog;
using ObreMex.Models;
using ObreMex.Resources;
using ObreMex.Services;

namespace ObreMex.Forms;

/// <summary>
/// Settings dialog for application configuration.
/// </summary>
public class SettingsForm : Form
{
    private readonly SettingsService _settingsService;
    private readonly SharedSettingsService _sharedSettingsService;
    private readonly PipeClient _pipeClient;

    /// <summary>
    /// The control fields are marked null! because InitializeComponents assigns them from the
    /// constructor before anything reads them.
    /// </summary>
    private CheckBox _autoStartCheckBox = null!;
    private ComboBox _languageComboBox = null!;
    private NumericUpDown _updateIntervalNumeric = null!;
    private TextBox _rduAdminUrlTextBox = null!;
    private TextBox _driverDownloadUrlTextBox = null!;
    private CheckBox _logSerialCheckBox = null!;
    private CheckBox _logStdReaderCheckBox = null!;
    private Button _okButton = null!;
    private Button _cancelButton = null!;
    private Button _restoreDefaultsButton = null!;

    public SettingsForm(
        SettingsService settingsService,
        SharedSettingsService sharedSettingsService,
        PipeClient pipeClient)
    {
        _settingsService = settingsService;
        _sharedSettingsService = sharedSettingsService;
        _pipeClient = pipeClient;
        // InitializeComponents must run before LoadSettings, which writes into the controls it
        // creates.
        InitializeComponents();
        LoadSettings();
    }

    private void InitializeComponents()
    {
        Text = Strings.SettingsTitle;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        // y is a running vertical cursor: each block places its controls at y and then advances
        // it, by 22 under a label and by 35 to 45 between rows, so the final value decides the
        // dialog height.
        int y = 15;

        // Auto-start
        _autoStartCheckBox = new CheckBox
        {
            Text = Strings.SettingsAutoStart,
            Location = new Point(15, y),
            AutoSize = true,
        };
        Controls.Add(_autoStartCheckBox);
        y += 35;

        // Language
        var lblLang = new Label { Text = Strings.SettingsLanguage, Location = new Point(15, y), AutoSize = true };
        Controls.Add(lblLang);
        y += 22;
        _languageComboBox = new ComboBox
        {
            Location = new Point(15, y),
            Width = 200,
            DropDownStyle = ComboBoxStyle.DropDownList,
        };
        // Index 0 is the automatic entry, so language i of LanguageHelper.Languages lands at combo
        // index i + 1. LoadSettings and OnOkClick both depend on this offset.
        _languageComboBox.Items.Add(Strings.SettingsLanguageAuto);
        foreach (var (_, name) in LanguageHelper.Languages)
            _languageComboBox.Items.Add(name);
        Controls.Add(_languageComboBox);
        y += 35;

        // Update check interval
        var lblInterval = new Label { Text = Strings.SettingsUpdateInterval, Location = new Point(15, y), AutoSize = true };
        Controls.Add(lblInterval);
        y += 22;
        // NumericUpDown throws ArgumentOutOfRangeException if Value is set outside Minimum and
        // Maximum, so stored or default intervals must stay within 1 to 30.
        _updateIntervalNumeric = new NumericUpDown
        {
            Location = new Point(15, y),
            Width = 80,
            Minimum = 1,
            Maximum = 30,
            Value = 7,
        };
        Controls.Add(_updateIntervalNumeric);
        y += 35;

        // RDU Admin URL
        var lblFw = new Label { Text = Strings.SettingsFwUrl, Location = new Point(15, y), AutoSize = true };
        Controls.Add(lblFw);
        y += 22;
        _rduAdminUrlTextBox = new TextBox { Location = new Point(15, y), Width = 430 };
        Controls.Add(_rduAdminUrlTextBox);
        y += 35;

        // Driver Download URL
        var lblDriver = new Label { Text = Strings.SettingsDriverUrl, Location = new Point(15, y), AutoSize = true };
        Controls.Add(lblDriver);
        y += 22;
        _driverDownloadUrlTextBox = new TextBox { Location = new Point(15, y), Width = 430 };
        Controls.Add(_driverDownloadUrlTextBox);
        y += 40;

        // Serial port logging
        _logSerialCheckBox = new CheckBox
        {
            Text = Strings.SettingsLogSerial,
            Location = new Point(15, y),
            AutoSize = true,
        };
        Controls.Add(_logSerialCheckBox);
        y += 35;

        _logStdReaderCheckBox = new CheckBox
        {
            Text = Strings.SettingsLogStdReader,
            Location = new Point(15, y),
            AutoSize = true,
        };
        Controls.Add(_logStdReaderCheckBox);
        y += 35;

        // Restore defaults
        _restoreDefaultsButton = new Button
        {
            Text = Strings.SettingsRestoreDefaults,
            Location = new Point(15, y),
            Width = 120,
            Height = 28,
        };
        _restoreDefaultsButton.Click += OnRestoreDefaultsClick;
        Controls.Add(_restoreDefaultsButton);
        y += 45;

        // Buttons
        _okButton = new Button { Text = Strings.OkButton, Location = new Point(275, y), Width = 80, DialogResult = DialogResult.OK };
        _okButton.Click += OnOkClick;
        Controls.Add(_okButton);

        _cancelButton = new Button { Text = Strings.Cancel, Location = new Point(365, y), Width = 80, DialogResult = DialogResult.Cancel };
        Controls.Add(_cancelButton);

        AcceptButton = _okButton;
        CancelButton = _cancelButton;
        // The height is the last y plus the button height plus a 15-pixel bottom margin.
        ClientSize = new Size(460, y + _okButton.Height + 15);
    }

    private void LoadSettings()
    {
        var settings = _settingsService.Settings;
        _autoStartCheckBox.Checked = settings.AutoStart;
        _updateIntervalNumeric.Value = settings.UpdateCheckIntervalDays;
        _rduAdminUrlTextBox.Text = settings.RduAdminBaseUrl;
        _driverDownloadUrlTextBox.Text = settings.DriverDownloadUrl;
        _logSerialCheckBox.Checked = settings.LogSerialCommunication;
        _logStdReaderCheckBox.Checked = settings.LogStandardReaderCommunication;

        // Language
        var langIndex = Array.FindIndex(LanguageHelper.Languages, l => l.Code == settings.Language);
        _languageComboBox.SelectedIndex = langIndex >= 0 ? langIndex + 1 : 0; // +1 for "Automatic" entry
    }

    private void OnOkClick(object? sender, EventArgs e)
    {
        var settings = _settingsService.Settings;
        settings.AutoStart = _autoStartCheckBox.Checked;
        settings.UpdateCheckIntervalDays = (int)_updateIntervalNumeric.Value;
        // Trailing slashes are stripped from the admin base URL, so "a/b//" is stored as "a/b".
        settings.RduAdminBaseUrl = _rduAdminUrlTextBox.Text.TrimEnd('/');
        // The driver URL always ends in exactly one slash: "a/b" and "a/b//" both become "a/b/",
        // and an empty box becomes "/".
        settings.DriverDownloadUrl = _driverDownloadUrlTextBox.Text.TrimEnd('/') + "/";
        // This reverses the LoadSettings mapping: combo index 3 stores the code at position 2, and
        // index 0 stores the literal "auto".
        settings.Language = _languageComboBox.SelectedIndex > 0
            ? LanguageHelper.Languages[_languageComboBox.SelectedIndex - 1].Code
            : "auto";

        // Apply language immediately
        LanguageHelper.Apply(settings.Language);

        // The change is detected before the setting is overwritten, because comparing after the
        // assignment would always give false.
        var serialLogChanged = settings.LogSerialCommunication != _logSerialCheckBox.Checked;
        settings.LogSerialCommunication = _logSerialCheckBox.Checked;

        var stdReaderLogChanged = settings.LogStandardReaderCommunication != _logStdReaderCheckBox.Checked;
        settings.LogStandardReaderCommunication = _logStdReaderCheckBox.Checked;

        // The settings are saved before the registry and logging updates. UpdateAutoStartRegistry
        // swallows its own exceptions, so a registry failure cannot stop later steps.
        _settingsService.Save();
        UpdateAutoStartRegistry(settings.AutoStart);

        if (serialLogChanged)
        {
            _sharedSettingsService.SetSerialLogEnabled(settings.LogSerialCommunication);
            // The pipe call runs on the thread pool so the UI thread does not wait. Any exception
            // is caught and logged at Debug level and never reaches the dialog.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _pipeClient.SetSerialLog(settings.LogSerialCommunication);
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Failed to push serial log setting to proxy");
                }
            });
        }

        // The standard-reader toggle goes only to the shared settings; unlike the serial toggle,
        // no pipe message is sent for it.
        if (stdReaderLogChanged)
        {
            _sharedSettingsService.SetStandardReaderLogEnabled(
                settings.LogStandardReaderCommunication);
        }
    }

    private void OnRestoreDefaultsClick(object? sender, EventArgs e)
    {
        var confirm = MessageBox.Show(
            Strings.SettingsResetConfirmText,
            Strings.SettingsRestoreDefaults,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes)
            return;

        // A fresh AppSettings supplies the defaults. Only the controls change here, and nothing is
        // saved until OK, so pressing Cancel afterwards discards the reset.
        var defaults = new AppSettings();
        _autoStartCheckBox.Checked = defaults.AutoStart;
        _updateIntervalNumeric.Value = defaults.UpdateCheckIntervalDays;
        _rduAdminUrlTextBox.Text = defaults.RduAdminBaseUrl;
        _driverDownloadUrlTextBox.Text = defaults.DriverDownloadUrl;
        _logSerialCheckBox.Checked = defaults.LogSerialCommunication;
        _logStdReaderCheckBox.Checked = defaults.LogStandardReaderCommunication;
        // The language is reset to the automatic entry whatever defaults.Language holds.
        _languageComboBox.SelectedIndex = 0;
    }

    private static void UpdateAutoStartRegistry(bool enable)
    {
        try
        {
            // The Run key is opened writable. OpenSubKey returns null when the key does not exist,
            // and the method then returns without changes.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", true);
            if (key == null) return;

            if (enable)
            {
                var exePath = Application.ExecutablePath;
                // The executable path is wrapped in quotes so that a path containing spaces is
                // read as a single command.
                key.SetValue("ObreMex", $"\"{exePath}\"");
            }
            else
            {
                // Passing false makes DeleteValue do nothing when the value is absent, so
                // disabling auto-start again does not throw.
                key.DeleteValue("ObreMex", false);
            }
        }
        catch
        {
            // Registry access may fail in restricted environments
        }
    }
}
