/*
 * Defines the contract that every printer transport implements, plus the device description and
 * job result types that pass through it. A caller picks a transport, connects it with a
 * PrinterDeviceInfo, then hands it finished ESC/POS bytes through SendBytesAsync and reads the
 * PrintJobResult. Success and failure are reported through return values and LastError rather than
 * exceptions, and OnLog carries human-readable progress lines.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenvitia.Printing.Abstractions;

public enum PrinterTransportType
{
    Network,
    Bluetooth,
    Usb,
    BuiltInPos
}

public class PrinterDeviceInfo
{
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    /// <summary>
    /// The network transport falls back to 9100 itself when this is zero or negative, so the
    /// default here only matters for callers that read it.
    /// </summary>
    public int Port { get; set; } = 9100;
    public PrinterTransportType TransportType { get; set; }
    public string Details { get; set; } = string.Empty;
    public bool IsOnline { get; set; } = true;

    public override string ToString() => $"{Name} ({Address})";
}

public class PrintJobResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public int BytesSent { get; set; }
    /// <summary>
    /// Each alias property reads and writes the same backing value as its partner, so setting
    /// ErrorMessage also changes Message. On a successful result ErrorMessage returns the success
    /// text.
    /// </summary>
    public int BytesWritten { get => BytesSent; set => BytesSent = value; }
    public long LatencyMs { get; set; }
    public long DurationMs { get => LatencyMs; set => LatencyMs = value; }
    public string ErrorMessage { get => Message; set => Message = value; }

    public static PrintJobResult Ok(int bytes, long latencyMs, string msg = "Print job dispatched successfully.")
        => new() { Success = true, BytesSent = bytes, LatencyMs = latencyMs, Message = msg };

    public static PrintJobResult Fail(string error, long latencyMs = 0)
        => new() { Success = false, Message = error, LatencyMs = latencyMs };

    /// <summary>
    /// Same as Fail, kept so both spellings work; the built-in POS transport uses this one.
    /// </summary>
    public static PrintJobResult Failed(string error, long latencyMs = 0)
        => Fail(error, latencyMs);
}

public interface IPrinterTransport
{
    PrinterTransportType TransportType { get; }
    bool IsConnected { get; }
    string LastError { get; }
    event Action<string>? OnLog;

    Task<bool> ConnectAsync(PrinterDeviceInfo device);
    Task DisconnectAsync();
    Task<PrintJobResult> SendBytesAsync(byte[] data);
    Task<List<PrinterDeviceInfo>> DiscoverDevicesAsync();
}
