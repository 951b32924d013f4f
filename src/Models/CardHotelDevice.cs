using ObreMex.Resources;

namespace ObreMex.Models;

/// <summary>
/// Estado del lector CardHotel conectado (modelo de presentación).
/// </summary>
public class CardHotelDevice
{
    /// <summary>Identificador del CardHotel. Vacío = desconocido.</summary>
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>Puerto COM, p. ej. "COM4".</summary>
    public string ComPort { get; set; } = string.Empty;

    /// <summary>Letra de la unidad del dispositivo, p. ej. "D:". Vacía si no se conoce.</summary>
    public string DriveLetter { get; set; } = string.Empty;

    /// <summary>Versión del firmware.</summary>
    public string FirmwareVersion { get; set; } = string.Empty;

    /// <summary>Tipo de CPU del lector.</summary>
    public string CpuType { get; set; } = string.Empty;

    /// <summary>Ranuras de tarjeta del lector.</summary>
    public List<CardSlot> Slots { get; set; } = new();

    /// <summary>TRUE si el lector está conectado.</summary>
    public bool IsOnline { get; set; }

    /// <summary>TRUE si no se pudo obtener la información del dispositivo.</summary>
    public bool DeviceInfoFailed { get; set; }

    /// <summary>TRUE si el proxy está activo.</summary>
    public bool ProxyActive { get; set; }

    /// <summary>TRUE si el puerto COM está ocupado.</summary>
    public bool PortBusy { get; set; }

    /// <summary>Texto a mostrar en el menú del icono de bandeja.</summary>
    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrEmpty(DeviceId))
                return string.Format(Strings.CardHotelWithId, DeviceId.Substring(0, Math.Min(8, DeviceId.Length)), ComPort);
            return string.Format(Strings.CardHotelNoId, ComPort);
        }
    }
}

/// <summary>
/// Estado de una ranura de tarjeta del CardHotel.
/// </summary>
public class CardSlot
{
    /// <summary>Índice de la ranura.</summary>
    public int SlotNumber { get; set; }

    /// <summary>Estado actual de la ranura.</summary>
    public CardState State { get; set; } = CardState.NoCard;

    /// <summary>ATR de la tarjeta, en bytes. Null si no se conoce.</summary>
    public byte[]? Atr { get; set; }

    /// <summary>TRUE si hay una tarjeta en la ranura.</summary>
    public bool HasCard => State >= CardState.CardPresent;

    /// <summary>Texto a mostrar en el menú, ya en el idioma activo.</summary>
    public string DisplayState => State switch
    {
        CardState.NoCard => Strings.CardStateEmpty,
        CardState.CardPresent => Strings.CardStatePresent,
        CardState.InitFailed => Strings.CardStateInitFailed,
        CardState.CardBusy => Strings.CardStateBusy,
        CardState.CardResponse => Strings.CardStatePresent,
        _ => Strings.CardStateUnknown
    };
}
