using System.Text.Json.Serialization;

namespace ObreMex.Models;

/// <summary>
/// Petición enviada al proxy por el pipe (una línea JSON).
/// </summary>
public class PipeRequest
{
    /// <summary>Orden: <c>status</c>, <c>fw_version</c>, <c>restart</c>, <c>list_cards</c> o <c>set_serial_log</c>.</summary>
    [JsonPropertyName("command")]
    public string Command { get; set; } = string.Empty;

    /// <summary>Índice del CardHotel en el proxy. Null si la orden no lo lleva.</summary>
    [JsonPropertyName("hotel_index")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? HotelIndex { get; set; }

    /// <summary>Valor de <c>set_serial_log</c>. Null si la orden no lo lleva.</summary>
    [JsonPropertyName("enabled")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Enabled { get; set; }
}
