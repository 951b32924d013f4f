namespace ObreMex.Models;

/// <summary>
/// An uninitialized CardState defaults to NoReader, its zero value.
/// </summary>
public enum CardState
{
    NoReader,       // No smartcard reader connected
    NoCard,         // Reader present, no card inserted
    CardPresent,    // Card inserted and readable
    InitFailed,     // Card manager init failed
    CardBusy,       // Card exists but connection failed
    CardResponse    // Card returned an unexpected response
}
