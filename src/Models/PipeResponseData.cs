using System.Text.Json.Serialization;

namespace ObreMex.Models;

/// <summary>
/// Estructura de la respuesta recibida por el pipe.
/// </summary>
public class PipeResponseData
{
    /// <summary>Lista de CardHotels.</summary>
    [JsonPropertyName("hotels")]
    public List<PipeHotelInfo>? Hotels
    {
        get; set;
    }

    /// <summary>Versión del firmware.</summary>
    [JsonPropertyName("fw_version")]
    public string? FwVersion
    {
        get; set;
    }

    /// <summary>Estado de cada una de las ranuras de tarjeta.</summary>
    [JsonPropertyName("slots")]
    public List<PipeSlotInfo>? Slots
    {
        get; set;
    }

    /// <summary>Puertos COM ocupados. Null si no se envían.</summary>
    [JsonPropertyName("busy_ports")]
    public List<string>? BusyPorts
    {
        get; set;
    }
}
