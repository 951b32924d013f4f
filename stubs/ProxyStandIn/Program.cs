// Stand-in for the Talmetia driver's proxy, the vendor's program, which is not available here.
// It serves the named pipe "ObreMex" the way ObreMex's PipeClient talks: one JSON request a line,
// one JSON response a line, many requests on one connection. Its attached Card Hotels come from the
// JSON file named on the command line (see hotels.sample.json); a restarted hotel reports itself
// unavailable for a few seconds, as a device does while it restarts.
using System.IO.Pipes;
using System.Text.Json.Nodes;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: ProxyStandIn <hotels.json>");
    return 2;
}

var file = JsonNode.Parse(File.ReadAllText(args[0]))!;
var hotels = file["hotels"]!.AsArray();
var busyPorts = file["busy_ports"] ?? new JsonArray();
var restartingUntil = new DateTime[hotels.Count];
var restartTime = TimeSpan.FromSeconds(10);

JsonObject Hotel(int index) => new()
{
    ["index"] = index,
    ["com_port"] = hotels[index]!["com_port"]!.DeepClone(),
    ["available"] = (hotels[index]!["available"]?.GetValue<bool>() ?? true) && DateTime.UtcNow >= restartingUntil[index],
    ["slots"] = hotels[index]!["slots"]?.DeepClone() ?? new JsonArray(),
};

JsonObject Ok(JsonObject? data = null) => new() { ["ok"] = true, ["data"] = data };

JsonObject Handle(string line)
{
    var request = JsonNode.Parse(line)!;
    var index = request["hotel_index"]?.GetValue<int>() ?? -1;
    var known = index >= 0 && index < hotels.Count;
    switch (request["command"]?.GetValue<string>())
    {
        case "status":
            var all = Enumerable.Range(0, hotels.Count).Select(i => (JsonNode?)Hotel(i)).ToArray();
            return Ok(new() { ["hotels"] = new JsonArray(all), ["busy_ports"] = busyPorts.DeepClone() });
        case "fw_version" when known:
            return Ok(new() { ["fw_version"] = hotels[index]!["fw_version"]?.DeepClone() });
        case "list_cards" when known:
            return Ok(new() { ["slots"] = Hotel(index)["slots"]!.DeepClone() });
        case "restart" when known:
            restartingUntil[index] = DateTime.UtcNow + restartTime;
            Console.WriteLine($"restart: hotel {index} ({hotels[index]!["com_port"]})");
            return Ok();
        case "set_serial_log":
            Console.WriteLine($"set_serial_log: {request["enabled"]}");
            return Ok();
        default:
            return new() { ["ok"] = false };
    }
}

async Task Serve(NamedPipeServerStream pipe)
{
    using (pipe)
    {
        using var reader = new StreamReader(pipe);
        using var writer = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
        try
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                JsonObject response;
                try { response = Handle(line); }
                catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException)
                {
                    response = new() { ["ok"] = false };
                }
                await writer.WriteLineAsync(response.ToJsonString());
            }
        }
        catch (IOException)
        {
            // the client went away
        }
    }
}

Console.WriteLine($"Serving {hotels.Count} Card Hotel(s) on the pipe \"ObreMex\"");
while (true)
{
    var pipe = new NamedPipeServerStream("ObreMex", PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    await pipe.WaitForConnectionAsync();
    _ = Serve(pipe);
}
