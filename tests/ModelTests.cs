using ObreMex.Models;
using Xunit;

namespace ObreMex.Tests;

public class ModelTests
{
    [Fact]
    public void DisplayName_ShortId_IsShownWhole()
    {
        var device = new CardHotelDevice { DeviceId = "Hotel0", ComPort = "COM4" };
        Assert.Contains("Hotel0", device.DisplayName);
    }
}
