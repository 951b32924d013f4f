using System.Text.Json.Serialization;

namespace ObreMex.Models;

/// <summary>
/// CardHotel tal como lo informa el proxy.
/// </summary>
public class PipeHotelInfo
{
    /// <summary>Índice del CardHotel en el proxy.</summary>
    [JsonPropertyName("index")]
    public int Index { get; set; }

    /// <summary>Puerto COM, p. ej. "COM4".</summary>
    [JsonPropertyName("com_port")]
    public string ComPort { get; set; } = string.Empty;

    /// <summary>TRUE si el CardHotel está disponible.</summary>
    [JsonPropertyName("available")]
    public bool Available { get; set; }

    /// <summary>Estado de las ranuras de tarjeta.</summary>
    [JsonPropertyName("slots")]
    public List<PipeSlotInfo> Slots { get; set; } = new();
}

/// <summary>
/// Ranura de tarjeta tal como la informa el proxy.
/// </summary>
public class PipeSlotInfo
{
    /// <summary>Índice de la ranura, empezando en 0.</summary>
    [JsonPropertyName("index")]
    public int Index { get; set; }

    /// <summary>Estado de la ranura (valor de <see cref="CardState"/>).</summary>
    [JsonPropertyName("state")]
    public int State { get; set; }

    /// <summary>ATR de la tarjeta en hexadecimal. Null si no se conoce.</summary>
    [JsonPropertyName("atr")]
    public string? Atr { get; set; }
}
