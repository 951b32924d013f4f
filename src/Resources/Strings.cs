/*
 * Exposes localized interface text as static read-only properties, each resolving through the same
 * resource lookup on every read. No value is cached in this class, so a property read after
 * CurrentUICulture changes returns text in the new language. The property name is the resource
 * key, which binds the C# identifier to the entry name in the resource files. Callers such as
 * CardHotelDevice.DisplayName and CardSlot.DisplayState pass some of these strings to
 * string.Format or pick them by state, so the placeholders in the translations must match those
 * call sites.
 */
using System.Globalization;
using System.Resources;

namespace ObreMex.Resources;

/// <summary>
/// Cadenas localizadas de la interfaz, leídas del recurso <c>Strings</c> en la cultura de
/// <see cref="CultureInfo.CurrentUICulture"/>.
/// </summary>
internal static class Strings
{
    /// <summary>
    /// The base name must match the embedded resource's manifest name, or lookups fail with
    /// MissingManifestResourceException instead of reaching the key fallback in Get. Satellite
    /// assemblies for cultures such as en-US are searched first, then their parent culture, then
    /// the neutral resources.
    /// </summary>
    private static readonly ResourceManager Rm =
        new("ObreMex.Resources.Strings", typeof(Strings).Assembly);

    /// <summary>
    /// Consulta la cadena <paramref name="key"/> en el <see cref="CultureInfo.CurrentUICulture"/> activo.
    /// Por defecto usa el propio nombre del getter que la invoca (gracias a
    /// <see cref="System.Runtime.CompilerServices.CallerMemberNameAttribute"/>), lo que permite que cada
    /// propiedad siga siendo <c>=&gt; Get()</c> en una sola línea sin repetir la clave. Devuelve la propia
    /// clave si no hay entrada en el recurso (así nunca aparece un texto vacío).
    /// </summary>
    private static string Get([System.Runtime.CompilerServices.CallerMemberName] string key = "")
        => Rm.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    /// <summary>
    /// CallerMemberName supplies "AppName" as the key, so renaming this property silently changes
    /// which entry is read; a name with no entry then displays the bare identifier.
    /// </summary>
    internal static string AppName => Get();

    // Globos de la bandeja y arranque
    internal static string BalloonTitle => Get();
    /// <summary>
    /// The Text and Title entries are separate keys with no link in code. If a translation lacks
    /// one of them, only that one falls back to the neutral text or to its key name.
    /// </summary>
    internal static string AlreadyRunningText => Get();
    internal static string AlreadyRunningTitle => Get();
    internal static string FatalErrorText => Get();
    internal static string ErrorTitle => Get();
    internal static string ErrorWithMessage => Get();

    // Driver de Windows
    internal static string DriverNotInstalledText => Get();
    internal static string DriverNotInstalledTitle => Get();
    internal static string DriverReinstallText => Get();
    internal static string DriverReinstallTitle => Get();
    internal static string DownloadingDriverInstaller => Get();
    internal static string UnverifiedInstallerText => Get();
    internal static string UnverifiedInstallerTitle => Get();
    internal static string DriverInstallFailedReason => Get();
    internal static string DriverInstallFailedOpenFolder => Get();
    internal static string DriverInstallFailedManualDownload => Get();
    internal static string DriverInstallFailedTitle => Get();
    internal static string DriverInstallerExitCode => Get();

    // Modo (estado del puerto)
    internal static string ModeBroker => Get();
    /// <summary>
    /// Each mode label and its Tip counterpart are looked up independently. A missing Tip never
    /// borrows the label's text.
    /// </summary>
    internal static string ModeBrokerTip => Get();
    internal static string ModeBrokerOffline => Get();
    internal static string ModeBrokerOfflineTip => Get();
    internal static string ModeProxy => Get();
    internal static string ModeProxyTip => Get();
    internal static string ModeProxyNoClient => Get();
    internal static string ModeProxyNoClientTip => Get();
    internal static string ModeDirect => Get();
    internal static string ModeDirectTip => Get();

    // Menú del icono de bandeja
    internal static string MenuDriverNotInstalled => Get();
    internal static string MenuInstallDriver => Get();
    internal static string MenuDriverReinstallRequired => Get();
    internal static string MenuReinstallDriver => Get();
    internal static string MenuConnection => Get();
    internal static string MenuNoDevices => Get();
    /// <summary>
    /// The DeviceTip entries are ordinary keys like the Menu ones. The lookup gives no meaning to
    /// the prefix; it only has to equal the resource entry name.
    /// </summary>
    internal static string DeviceTipWaitingClient => Get();
    internal static string DeviceTipUnavailable => Get();
    internal static string DeviceTipCommFailed => Get();
    internal static string DeviceTipOnline => Get();
    internal static string MenuComPort => Get();
    internal static string MenuDrive => Get();
    internal static string MenuFw => Get();
    internal static string MenuId => Get();
    internal static string MenuWaitingClient => Get();
    internal static string MenuCardsClickToLoad => Get();
    internal static string MenuCardsCount => Get();
    internal static string MenuCardsZero => Get();
    internal static string MenuCardsUnavailable => Get();
    internal static string MenuSlotState => Get();
    internal static string MenuClickToLoadCards => Get();
    internal static string MenuLoadingCards => Get();
    internal static string MenuNoCardsInserted => Get();
    internal static string MenuStartPcscApp => Get();
    internal static string MenuRestart => Get();
    internal static string MenuRepairDeviceTxt => Get();
    internal static string MenuRepairDrive => Get();
    internal static string MenuUpdateFirmware => Get();
    internal static string MenuPortInUse => Get();
    internal static string MenuCheckUpdates => Get();
    internal static string MenuContactSupport => Get();
    internal static string MenuSettings => Get();
    internal static string MenuAbout => Get();
    internal static string MenuExit => Get();

    // Acciones
    internal static string RestartSent => Get();
    internal static string RestartFailed => Get();
    internal static string RestartPortInUse => Get();
    internal static string RestartNoResponse => Get();
    internal static string RepairDeviceTxtText => Get();
    internal static string RepairDeviceTxtStarted => Get();
    internal static string RepairDeviceTxtFailed => Get();

    // Reparación de unidad corrupta
    internal static string RepairDriveText => Get();
    internal static string RepairingDrive => Get();
    internal static string DriveRepairedRestarting => Get();
    internal static string DriveRepairFailedFor => Get();
    internal static string DriveRepairFailed => Get();

    // Avisos de actualización
    internal static string DriveCorruptText => Get();
    internal static string IndicatorNewFw => Get();
    internal static string IndicatorDeviceTxt => Get();
    internal static string DriveCorruptTitle => Get();
    internal static string DriveRepairedProvisioned => Get();
    internal static string DriveRepairError => Get();
    internal static string DriveRepairFwInProgress => Get();
    internal static string FwCannotUpdateNoDrive => Get();
    internal static string FwDownloading => Get();
    internal static string FwApplied => Get();
    internal static string FwUpdateFailed => Get();
    internal static string FwStagedNotRestartedText => Get();
    internal static string FwStagedNotRestartedTitle => Get();
    internal static string FwUpdateAvailableText => Get();
    internal static string FwUpdateAvailableTitle => Get();
    internal static string DriverUpdateAvailableText => Get();
    internal static string DriverUpdateAvailableTitle => Get();
    internal static string NoUpdatesText => Get();
    internal static string NoUpdatesTitle => Get();

    // Mensajes de bandeja
    internal static string TrayStatus => Get();

    // Estados de slot y cabecera de tarjeta
    internal static string CardStateEmpty => Get();
    /// <summary>
    /// CardSlot.DisplayState returns this text for both CardState.CardPresent and
    /// CardState.CardResponse, so those two states look identical in the menu.
    /// </summary>
    internal static string CardStatePresent => Get();
    internal static string CardStateInitFailed => Get();
    internal static string CardStateBusy => Get();
    /// <summary>
    /// This is the default arm of CardSlot.DisplayState, shown for any CardState value without its
    /// own case.
    /// </summary>
    internal static string CardStateUnknown => Get();
    /// <summary>
    /// CardHotelDevice.DisplayName formats this with a single argument, the COM port, as {0}. A
    /// translation that uses {1} makes string.Format throw FormatException.
    /// </summary>
    internal static string CardHotelNoId => Get();
    /// <summary>
    /// DisplayName passes {0} as at most the first 8 characters of DeviceId and {1} as ComPort. For
    /// example, an ID of "A1B2C3D4E5F6" on "COM4" gives "A1B2C3D4" and "COM4". A shorter ID such as
    /// "AB12" is passed whole because of the Math.Min bound.
    /// </summary>
    internal static string CardHotelWithId => Get();

    // Ventana Acerca de
    internal static string AboutTitle => Get();
    /// <summary>
    /// The About entries follow the same rule as the rest: the text is read on each access, so the
    /// culture active at that moment decides the language.
    /// </summary>
    internal static string AboutVersion => Get();
    internal static string AboutInformation => Get();
    internal static string AboutAppVersion => Get();
    internal static string AboutDriverVersion => Get();
    internal static string AboutNetRuntime => Get();
    internal static string AboutOs => Get();
    internal static string AboutArch => Get();
    internal static string AboutLinks => Get();
    internal static string AboutWebsite => Get();
    internal static string AboutDownloads => Get();
    internal static string AboutPortal => Get();
    internal static string AboutSupport => Get();
    internal static string AboutContactSupport => Get();
    internal static string AboutOpenLogFolder => Get();
    internal static string AboutCopyright => Get();
    internal static string AboutCopyInfo => Get();
    internal static string AboutClose => Get();
    internal static string AboutNotInstalled => Get();

    // Ventana Configuración
    internal static string SettingsTitle => Get();
    internal static string SettingsAutoStart => Get();
    /// <summary>
    /// SettingsLanguageAuto pairs with AppSettings.Language's "auto" value only through calling
    /// code. This class does not map settings values to texts.
    /// </summary>
    internal static string SettingsLanguage => Get();
    internal static string SettingsLanguageAuto => Get();
    internal static string SettingsUpdateInterval => Get();
    internal static string SettingsFwUrl => Get();
    internal static string SettingsDriverUrl => Get();
    internal static string SettingsLogSerial => Get();
    internal static string SettingsLogStdReader => Get();
    internal static string SettingsRestoreDefaults => Get();
    internal static string SettingsResetConfirmText => Get();
    /// <summary>
    /// OkButton and Cancel are generic labels. Any change to their translations affects every place
    /// that reads these properties, not only the settings window.
    /// </summary>
    internal static string OkButton => Get();
    internal static string Cancel => Get();

    // Ventana de soporte
    internal static string SupportTitle => Get();
    internal static string SupportEmailLabel => Get();
    internal static string SupportSubjectLabel => Get();
    internal static string SupportDescriptionLabel => Get();
    internal static string SupportAttachLabel => Get();
    internal static string SupportCheckAll => Get();
    internal static string SupportUncheckAll => Get();
    internal static string SupportBrowse => Get();
    internal static string SupportSubmit => Get();
    /// <summary>
    /// The two Required texts are separate entries, so each can be translated or left to fall back
    /// on its own.
    /// </summary>
    internal static string SupportRequiredEmail => Get();
    internal static string SupportRequiredSubject => Get();
    internal static string SupportRequiredTitle => Get();
    internal static string SupportPreparing => Get();
    internal static string SupportSubmitting => Get();
    internal static string SupportSubmittedStatus => Get();
    internal static string SupportSuccessText => Get();
    internal static string SupportSuccessTitle => Get();
    internal static string SupportFailedStatus => Get();
    internal static string SupportFailedText => Get();
    internal static string SupportBrowseTitle => Get();
    internal static string SupportFileFilter => Get();
    /// <summary>
    /// A new string needs both a property here and a resource entry with exactly the same name.
    /// Without the entry, the property returns its own name instead of throwing.
    /// </summary>
    internal static string SupportFileCount => Get();
}
