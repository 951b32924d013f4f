/*
 * Sends single-line JSON commands over a local named pipe and reads back one JSON response line
 * per command. Each public command builds a PipeRequest, passes it to SendCommand and picks one
 * field of the response, yielding null or false when no response arrives. SendCommand calls
 * TryConnect whenever IsConnected is false, so callers need not connect first. Any communication
 * error clears the connected flag, so the next command reconnects.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Serilog;
using ObreMex.Models;

namespace ObreMex.Services;

public class PipeClient : IDisposable
{
    private const string PipeName = "ObreMex";
    private NamedPipeClientStream? _pipe;
    private bool _connected;

    /// <summary>
    /// The flag and the live stream state must both be true; a server that closed its end makes
    /// this false even while the flag is still set.
    /// </summary>
    public bool IsConnected => _connected && _pipe?.IsConnected == true;

    public async Task<bool> TryConnect()
    {
        try
        {
            // An earlier stream is disposed before the new one replaces it, so repeated reconnects
            // leave no open handle behind.
            _pipe?.Dispose();
            _pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Waits at most 1000 ms; when no server answers, the resulting TimeoutException is
            // handled below.
            await _pipe.ConnectAsync(1000);
            _connected = _pipe.IsConnected;
            return _connected;
        }
        catch (TimeoutException)
        {
            _connected = false;
            return false;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Pipe connection attempt failed");
            _connected = false;
            return false;
        }
    }

    public void Disconnect()
    {
        _connected = false;
        _pipe?.Dispose();
        _pipe = null;
    }

    public async Task<PipeResponse?> GetStatus()
    {
        return await SendCommand(new PipeRequest { Command = "status" });
    }


    public async Task<string?> GetFirmwareVersion(int hotelIndex)
    {
        var response = await SendCommand(new PipeRequest { Command = "fw_version", HotelIndex = hotelIndex });
        return response?.Data?.FwVersion;
    }

    public async Task<bool> RestartHotel(int hotelIndex)
    {
        var response = await SendCommand(new PipeRequest { Command = "restart", HotelIndex = hotelIndex });
        return response?.Ok == true;
    }

    public async Task<List<PipeSlotInfo>?> GetCards(int hotelIndex)
    {
        var response = await SendCommand(new PipeRequest { Command = "list_cards", HotelIndex = hotelIndex });
        return response?.Data?.Slots;
    }

    public async Task<bool> SetSerialLog(bool enabled)
    {
        var response = await SendCommand(new PipeRequest { Command = "set_serial_log", Enabled = enabled });
        return response?.Ok == true;
    }

    private async Task<PipeResponse?> SendCommand(PipeRequest request)
    {
        if (!IsConnected)
        {
            var connected = await TryConnect();
            if (!connected) return null;
        }

        try
        {
            var json = JsonSerializer.Serialize(request) + "\n";
            var bytes = Encoding.UTF8.GetBytes(json);
            await _pipe!.WriteAsync(bytes);
            await _pipe.FlushAsync();

            var buffer = new byte[65536];
            var responseBuilder = new StringBuilder();
            // All reads for one command share this 5-second limit; when it expires, ReadAsync is
            // cancelled and its exception lands in the catch below.
            using var readTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));

            // Chunks are accumulated until a newline appears, so a response split across reads
            // (one read ending mid-object, the next ending in a newline) is parsed only once
            // complete; any text after the first newline is dropped.
            while (true)
            {
                var read = await _pipe.ReadAsync(buffer, readTimeout.Token);
                // Zero bytes means the server closed its end before a full line arrived.
                if (read == 0) return null;

                responseBuilder.Append(Encoding.UTF8.GetString(buffer, 0, read));
                var response = responseBuilder.ToString();
                if (!response.Contains('\n')) continue;

                var line = response[..response.IndexOf('\n')];
                return JsonSerializer.Deserialize<PipeResponse>(line);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Pipe communication error");
            _connected = false;
            return null;
        }
    }

    public void Dispose()
    {
        _pipe?.Dispose();
    }
}
