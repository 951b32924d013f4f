namespace ObreMex.Models;

/// <summary>
/// Configuración persistida del programa.
/// </summary>
public class AppSettings
{
    /// <summary>Arrancar el programa con Windows.</summary>
    public bool AutoStart { get; set; } = true;

    /// <summary>Idioma de la interfaz: <c>auto</c> (idioma del sistema) o un código de cultura (<c>es</c>, <c>en-US</c>…).</summary>
    public string Language { get; set; } = "auto";

    /// <summary>Correo del cliente para los mensajes de soporte.</summary>
    public string SupportEmail { get; set; } = string.Empty;

    /// <summary>Última comprobación de actualización de firmware.</summary>
    public DateTime LastFwCheck { get; set; } = DateTime.MinValue;

    /// <summary>Última comprobación de actualización del controlador.</summary>
    public DateTime LastDriverCheck { get; set; } = DateTime.MinValue;

    /// <summary>Cada cuántos días se comprueban las actualizaciones.</summary>
    public int UpdateCheckIntervalDays { get; set; } = 7;

    /// <summary>URL base del portal.</summary>
    public string RduAdminBaseUrl { get; set; } = "https://vendor.example/web";

    /// <summary>URL para descargar el instalador del controlador de Windows.</summary>
    public string DriverDownloadUrl
    {
        get; set;
    } = "https://vendor.example/downloads/card-hotel-driver/";

    /// <summary>No volver a avisar de que el proxy no está instalado.</summary>
    public bool SuppressProxyNotInstalledWarning { get; set; } = false;

    /// <summary>Registra en el log diagnóstico la comunicación por el puerto serie con el CardHotel.</summary>
    public bool LogSerialCommunication { get; set; } = false;

    /// <summary>Registra en el log diagnóstico la comunicación con las aplicaciones de lector estándar.</summary>
    public bool LogStandardReaderCommunication { get; set; } = false;
}
