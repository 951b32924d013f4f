/*
 * Checks PipeClient against an in-test server on the pipe "ObreMex", which answers each JSON
 * request line with a canned JSON line and records what it received. Other tests call the private
 * MergeDeviceInfo through reflection, check that calls with no server listening return null or
 * false, and check how DisplayName shortens long device ids.
 */
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Text.Json;
using ObreMex.Models;
using ObreMex.Services;
using Xunit;

namespace ObreMex.Tests;

public class PipeClientTests
{
    /// <summary>
    /// One hotel on COM4 with two slots, where the second slot has no atr property, plus one busy
    /// port, COM7.
    /// </summary>
    private const string Status =
        "{\"ok\":true,\"data\":{\"hotels\":[{\"index\":0,\"com_port\":\"COM4\",\"available\":true,\"slots\":[" +
        "{\"index\":0,\"state\":2,\"atr\":\"3B8F80\"},{\"index\":1,\"state\":1}]}],\"busy_ports\":[\"COM7\"]}}";

    /// <summary>Serves one connection on the pipe "ObreMex", answering each request line in turn.</summary>
    private static async Task<List<JsonElement>> ServeOnce(params string[] responses)
    {
        var requests = new List<JsonElement>();
        // Listening before the client connects: the connection waits in the socket's backlog
        using var pipe = new NamedPipeServerStream("ObreMex", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await pipe.WaitForConnectionAsync();
        using var reader = new StreamReader(pipe);
        // UTF8Encoding(false) writes no byte order mark, so the first response line reaches the
        // client as bare JSON.
        var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        foreach (var response in responses)
        {
            // ReadLineAsync gives null when the client closes early. The "null" fallback then
            // parses to a JSON null instead of passing null to Parse.
            requests.Add(JsonDocument.Parse(await reader.ReadLineAsync() ?? "null").RootElement);
            await writer.WriteLineAsync(response);
        }
        return requests;
    }

    [Fact]
    public async Task Commands_AreWrittenAsJsonLinesAndTheAnswersRead()
    {
        // The server task starts before the client connects and is awaited only after all six
        // calls, so responses pair with calls strictly in order.
        var server = ServeOnce(
            Status,
            "{\"ok\":true,\"data\":{\"fw_version\":\"2.1.0\"}}",
            "{\"ok\":true,\"data\":{\"slots\":[{\"index\":3,\"state\":4,\"atr\":null}]}}",
            "{\"ok\":true}",
            "{\"ok\":false}",
            "{\"ok\":true}");
        using var client = new PipeClient();

        var status = await client.GetStatus();
        var firmware = await client.GetFirmwareVersion(1);
        var cards = await client.GetCards(0);
        var restarted = await client.RestartHotel(0);
        // Hotel 5 gets the canned {"ok":false}, so RestartHotel reports false while still sending
        // its index.
        var refused = await client.RestartHotel(5);
        var serialLog = await client.SetSerialLog(true);
        var requests = await server;

        var hotel = Assert.Single(status!.Data!.Hotels!);
        Assert.True(status.Ok);
        Assert.Equal(("COM4", true, 2), (hotel.ComPort, hotel.Available, hotel.Slots.Count));
        Assert.Equal((0, 2, "3B8F80"), (hotel.Slots[0].Index, hotel.Slots[0].State, hotel.Slots[0].Atr));
        Assert.Equal(new[] { "COM7" }, status.Data.BusyPorts);
        Assert.Equal("2.1.0", firmware);
        Assert.Equal((3, (int)CardState.CardBusy), (cards![0].Index, cards[0].State));
        Assert.True(restarted);
        Assert.False(refused);
        Assert.True(serialLog);

        Assert.Equal(new[] { "status", "fw_version", "list_cards", "restart", "restart", "set_serial_log" },
            requests.Select(r => r.GetProperty("command").GetString()));
        // A null HotelIndex is left out of the JSON, so a status request carries no hotel_index.
        Assert.False(requests[0].TryGetProperty("hotel_index", out _));
        Assert.Equal(1, requests[1].GetProperty("hotel_index").GetInt32());
        Assert.Equal(5, requests[4].GetProperty("hotel_index").GetInt32());
        Assert.True(requests[5].GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public void StatusMerge_TakesAKnownHotelThatTheProxyReportsUnavailableOffline()
    {
        // The same status, but with COM4 reported unavailable.
        var status = JsonSerializer.Deserialize<PipeResponse>(Status.Replace("\"available\":true", "\"available\":false"))!;
        var known = new List<CardHotelDevice> { new() { ComPort = "COM4", IsOnline = true } };
        var unknown = new List<CardHotelDevice>();
        var merge = typeof(TrayApplicationContext).GetMethod("MergeDeviceInfo", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // GetUninitializedObject builds the tray context without running its constructor, so
        // MergeDeviceInfo runs without the rest of the tray being set up.
        var tray = FormatterServices.GetUninitializedObject(typeof(TrayApplicationContext));

        merge.Invoke(tray, new object[] { known, status });
        merge.Invoke(tray, new object[] { unknown, status });

        Assert.False(known[0].IsOnline);
        // A hotel that the proxy reports but that is missing from the device list is not added to
        // it.
        Assert.Empty(unknown);
    }

    [Fact]
    public async Task NothingAnswering_GivesNull()
    {
        // With no server on the pipe, the client returns null for the status and false for a
        // restart, and does not throw.
        using var client = new PipeClient();

        Assert.Null(await client.GetStatus());
        Assert.False(await client.RestartHotel(0));
    }

    [Fact]
    public void DisplayName_ShowsAShortIdWholeAndALongOneCut()
    {
        Assert.Contains("Hotel0", new CardHotelDevice { DeviceId = "Hotel0", ComPort = "COM4" }.DisplayName);
        var longId = new CardHotelDevice { DeviceId = "0123456789AB", ComPort = "COM4" }.DisplayName;
        // The 12-character id shows its first 8 characters but not the 9th, so the display cuts it
        // after 8.
        Assert.Contains("01234567", longId);
        Assert.DoesNotContain("012345678", longId);
    }
}
