/*
 * Talks to a device over a serial port using framed requests: a sync byte, an address, the payload
 * length, an instruction in the top three bits of one byte, the payload and an XOR checksum. Each
 * public operation takes the instance lock, opens the port, does its exchange and disposes the
 * port, so no connection outlives a call. Requests are built by BuildFrame and sent by
 * SendAndReceiveWithStatus, and ReadResponse parses the reply, whose low five bits in the same
 * byte carry a status. Failures come back as null, false, -1 or an empty list, except that
 * RestartCardHotel rethrows UnauthorizedAccessException.
 */
using System.IO.Ports;
using System.Text;
using ObreMex.Models;

namespace ObreMex.Services;

/// <summary>
/// Direct serial client for communicating with Card Hotel devices.
/// </summary>
public class DirectSerialClient
{
    // Protocol constants
    private const byte SYNC_TALMETIA = 0xAA;
    /// <summary>
    /// Counts the four fixed bytes before the payload plus the trailing CRC byte, so an empty
    /// request is 5 bytes long.
    /// </summary>
    private const int HEADER_SIZE = 5;
    private const int BAUD_RATE = 115200;
    /// <summary>
    /// Serves both as the SerialPort ReadTimeout and as the overall deadline ReadResponse uses for
    /// one reply.
    /// </summary>
    private const int READ_TIMEOUT_MS = 3000;

    // Instruction codes
    private const int INST_STATUS_REQUEST = 0;
    /// <summary>
    /// Each code is shifted left by 5 in BuildFrame, so only values 0 to 7 fit in the three
    /// instruction bits.
    /// </summary>
    private const int INST_RESET_CARD = 1;
    private const int INST_SEND_DATA = 2;
    private const int INST_SET_TIME = 3;
    private const int INST_EXECUTE_COMMAND = 4;
    private const int INST_LED_STATUS = 5;
    private const int INST_GLOBAL_READER_STATUS = 6;
    private const int INST_FW_VERSION_REQUEST = 7;

    // Status codes
    private const int STAT_NO_READER = 0;
    /// <summary>
    /// These arrive in the low five bits of the reply's instruction/status byte, as ReadResponse
    /// masks them.
    /// </summary>
    private const int STAT_NO_CARD = 1;
    private const int STAT_CARD_IDLE = 2;
    private const int STAT_CARD_INIT_FAILED = 3;
    private const int STAT_CARD_BUSY = 4;
    private const int STAT_CARD_RESPONSE = 5;

    // Slot count
    private const int SLOT_COUNT = 40;

    // Device commands
    private static readonly byte[] CMD_RESTART = Encoding.ASCII.GetBytes("RESTART");

    /// <summary>
    /// Serializes every operation on this instance, so two calls never try to open the same port at
    /// the same time.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Reads firmware version from device.
    /// </summary>
    public string? ReadFirmwareVersion(string comPort)
    {
        lock (_lock)
        {
            try
            {
                using var port = OpenPort(comPort);
                // Address 0 with an empty payload; the reply's status is ignored and only its
                // payload is used.
                var result = SendAndReceive(port, 0, INST_FW_VERSION_REQUEST, Array.Empty<byte>());
                if (result == null) return null;
                
                // Payload bytes are read as ASCII and trailing NUL padding is removed.
                return Encoding.ASCII.GetString(result).TrimEnd('\0');
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "ReadFirmwareVersion failed on {ComPort}", comPort);
                return null;
            }
        }
    }

    /// <summary>
    /// Sends RESTART command to the Card Hotel.
    /// Returns true on success, throws UnauthorizedAccessException on port busy.
    /// </summary>
    public bool RestartCardHotel(string comPort)
    {
        lock (_lock)
        {
            try
            {
                using var port = OpenPort(comPort);
                
                // Build frame with RESTART command in payload
                var frame = BuildFrame(0, INST_EXECUTE_COMMAND, CMD_RESTART);
                // A RESTART request is 12 bytes: five framing bytes plus the 7-byte ASCII payload.
                port.Write(frame, 0, frame.Length);
                
                // Don't read response - device restarts immediately
                Serilog.Log.Information("Restart command sent to card hotel on {ComPort}", comPort);
                // true only means the bytes were written; no reply confirms the restart.
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                Serilog.Log.Warning("RestartCardHotel: {ComPort} is held by another process", comPort);
                // SerialPort.Open raises this when the port is held elsewhere; it is passed to the
                // caller instead of being turned into false.
                throw;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "RestartCardHotel failed on {ComPort}", comPort);
                return false;
            }
        }
    }

    /// <summary>
    /// Gets status for a specific slot.
    /// </summary>
    public int GetSlotStatus(string comPort, int slotAddress)
    {
        lock (_lock)
        {
            try
            {
                using var port = OpenPort(comPort);
                // The slot number is cast to a byte, so it becomes the frame's address byte.
                return SendAndReceiveWithStatus(port, (byte)slotAddress, INST_STATUS_REQUEST, Array.Empty<byte>()).Status;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "GetSlotStatus failed on {ComPort}", comPort);
                // Also -1 when the exchange itself fails, since SendAndReceiveWithStatus reports
                // that as status -1.
                return -1;
            }
        }
    }

    /// <summary>
    /// Enumerates all 40 slots by polling via serial commands.
    /// </summary>
    public List<CardSlot> EnumerateSlots(string comPort)
    {
        lock (_lock)
        {
            try
            {
                using var port = OpenPort(comPort);
                var slots = new List<CardSlot>(SLOT_COUNT);

                // Slots are polled one at a time over the same open port, from address 1 to 40;
                // address 0 is not a slot.
                for (int slotNum = 1; slotNum <= SLOT_COUNT; slotNum++)
                {
                    int status = SendAndReceiveWithStatus(port, (byte)slotNum, INST_STATUS_REQUEST, Array.Empty<byte>()).Status;

                    // One failed slot ends the whole scan: the catch below returns an empty list,
                    // not the slots read so far.
                    if (status < 0)
                        throw new IOException($"No valid answer from slot {slotNum}");
                    // Slots without a reader are left out, so the list can have fewer than 40
                    // entries.
                    if (status == STAT_NO_READER) continue;

                    // Status values with no arm here, such as 6 to 31, map to NoReader but are
                    // still added to the list.
                    var state = status switch
                    {
                        STAT_NO_CARD => CardState.NoCard,
                        STAT_CARD_IDLE => CardState.CardPresent,
                        STAT_CARD_RESPONSE => CardState.CardResponse,
                        STAT_CARD_BUSY => CardState.CardBusy,
                        STAT_CARD_INIT_FAILED => CardState.InitFailed,
                        _ => CardState.NoReader
                    };

                    slots.Add(new CardSlot { SlotNumber = slotNum, State = state });
                }

                Serilog.Log.Information("Serial enumeration on {Port}: {Total} slots, {Present} cards present",
                    comPort, slots.Count, slots.Count(s => s.HasCard));

                return slots;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "EnumerateSlots failed on {ComPort}", comPort);
                return new List<CardSlot>();
            }
        }
    }

    /// <summary>
    /// No-op — SerialPort is opened and closed per operation.
    /// </summary>
    public void CloseAll()
    {
    }

    // ------------------------------------------------------------------
    // Frame building and parsing
    // ------------------------------------------------------------------

    private byte[] BuildFrame(byte address, int instruction, byte[] payload)
    {
        // Frame: [0xAA][ADDR][LEN][INST|0x00][PAYLOAD...][CRC]
        byte[] frame = new byte[HEADER_SIZE + payload.Length];

        int idx = 0;
        frame[idx++] = SYNC_TALMETIA;
        frame[idx++] = address;
        frame[idx++] = (byte)payload.Length;
        // Instruction 7 becomes 0xE0. For an empty request at address 0 the frame is AA 00 00 E0
        // and the CRC is 0xAA^0xE0 = 0x4A.
        frame[idx++] = (byte)(instruction << 5);

        Array.Copy(payload, 0, frame, idx, payload.Length);
        idx += payload.Length;

        // CRC = XOR of all bytes before CRC
        byte crc = 0;
        // The XOR covers the sync byte as well, matching how ReadResponse checks replies.
        for (int i = 0; i < idx; i++)
            crc ^= frame[i];
        frame[idx] = crc;

        return frame;
    }

    private byte[]? SendAndReceive(SerialPort port, byte address, int instruction, byte[] payload)
    {
        // Drops the status, so a reply with any status and a valid checksum still returns its
        // payload.
        return SendAndReceiveWithStatus(port, address, instruction, payload).Payload;
    }

    private (int Status, byte[]? Payload) SendAndReceiveWithStatus(SerialPort port, byte address, int instruction, byte[] payload)
    {
        try
        {
            var frame = BuildFrame(address, instruction, payload);
            
            // Discard any stale data
            port.DiscardInBuffer();
            
            // Send frame
            port.Write(frame, 0, frame.Length);
            
            // Read response frame
            return ReadResponse(port);
        }
        catch (Exception ex)
        {
            // Timeouts and I/O errors from Write or Read end up here and become status -1.
            Serilog.Log.Error(ex, "Serial communication error on {ComPort}", port.PortName);
            return (-1, null);
        }
    }

    private (int Status, byte[]? Payload) ReadResponse(SerialPort port)
    {
        // Comparing the difference with zero, not the two tick values, keeps the deadline working
        // when Environment.TickCount wraps past int.MaxValue.
        var timeout = Environment.TickCount + READ_TIMEOUT_MS;
        
        // Wait for sync byte
        while (Environment.TickCount - timeout < 0)
        {
            if (port.BytesToRead == 0)
            {
                // Polling in 10 ms steps means an idle port waits until the deadline without
                // blocking inside ReadByte.
                Thread.Sleep(10);
                continue;
            }

            int syncByte = port.ReadByte();
            // Any byte other than the sync byte is dropped, so the reader resynchronizes on the
            // next sync byte.
            if (syncByte != SYNC_TALMETIA)
                continue;

            // Read header
            var header = new byte[3]; // ADDR, LEN, INST|STATUS
            int bytesRead = 0;
            while (bytesRead < 3 && Environment.TickCount - timeout < 0)
            {
                // Read can return fewer bytes than asked, so the loop adds them up; if no data
                // comes, ReadTimeout makes it throw into the caller's catch.
                int read = port.Read(header, bytesRead, 3 - bytesRead);
                bytesRead += read;
            }

            if (bytesRead < 3)
                return (-1, null);

            byte addr = header[0];
            byte len = header[1];
            byte instStatus = header[2];
            // Keeps the status bits and drops the instruction bits set by BuildFrame: 0xE5 gives
            // status 5.
            int status = instStatus & 0x1F;

            // Read payload + CRC
            int totalData = len + 1; // payload + CRC
            // len comes from one byte, so at most 255 payload bytes plus the CRC are read.
            var data = new byte[totalData];
            bytesRead = 0;
            while (bytesRead < totalData && Environment.TickCount - timeout < 0)
            {
                int read = port.Read(data, bytesRead, totalData - bytesRead);
                bytesRead += read;
            }

            if (bytesRead < totalData)
                return (-1, null);

            // Verify CRC
            byte expectedCrc = (byte)(SYNC_TALMETIA ^ addr ^ len ^ instStatus);
            // Same XOR rule as BuildFrame: the sync, header and payload bytes are combined and
            // compared with the final byte.
            for (int i = 0; i < len; i++)
                expectedCrc ^= data[i];

            if (expectedCrc != data[len])
            {
                Serilog.Log.Warning("CRC mismatch on response from {Port}", port.PortName);
                return (-1, null);
            }

            // Extract payload
            var payload = new byte[len];
            // The CRC byte at data[len] is left out of the returned payload.
            Array.Copy(data, 0, payload, 0, payload.Length);

            return (status, payload);
        }

        // Reached when no sync byte arrives before the deadline.
        return (-1, null);
    }

    private SerialPort OpenPort(string comPort)
    {
        // 115200 baud, 8 data bits, no parity, one stop bit, with DTR and RTS raised; writes time
        // out after one second.
        var port = new SerialPort(comPort, BAUD_RATE, Parity.None, 8, StopBits.One)
        {
            ReadTimeout = READ_TIMEOUT_MS,
            WriteTimeout = 1000,
            DtrEnable = true,
            RtsEnable = true
        };
        
        // Open throws if the port is missing or held by another process, and each caller disposes
        // the returned port through using.
        port.Open();
        Serilog.Log.Debug("Opened serial port {ComPort}", comPort);
        
        return port;
    }
}
