using System.Text.Json.Serialization;

namespace ObreMex.Models;

/// <summary>
/// Respuesta recibida por el pipe (una línea JSON).
/// </summary>
public class PipeResponse
{
    /// <summary>TRUE si el proxy ejecutó la orden.</summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    /// <summary>Datos de la respuesta. Null si no los hay.</summary>
    [JsonPropertyName("data")]
    public PipeResponseData? Data { get; set; }
}
