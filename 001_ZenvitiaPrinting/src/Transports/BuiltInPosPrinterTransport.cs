/*
 * Implements the transport contract for a printer built into POS hardware; in this code every
 * operation ends without printing. Discovery returns an empty list, vendor detection returns None,
 * and connecting always fails with an explanatory LastError. Sending returns a failed result on
 * every path.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenvitia.Printing.Abstractions;

namespace Zenvitia.Printing.Transports;

public class BuiltInPosPrinterTransport : IPrinterTransport
{
    public enum PosPrinterVendor
    {
        None,
        Sunmi,
        Ciontek
    }

    public PrinterTransportType TransportType => PrinterTransportType.BuiltInPos;
    public bool IsConnected { get; private set; } = false;
    public string LastError { get; private set; } = string.Empty;
    public event Action<string>? OnLog;

    private void Log(string msg) => OnLog?.Invoke($"[POS] {DateTime.Now:HH:mm:ss.fff} {msg}");

    public static PosPrinterVendor DetectVendor()
    {
        return PosPrinterVendor.None;
    }

    public Task<List<PrinterDeviceInfo>> DiscoverDevicesAsync()
    {
        return Task.FromResult(new List<PrinterDeviceInfo>());
    }

    public async Task<bool> ConnectAsync(PrinterDeviceInfo device)
    {
        LastError = string.Empty;
        await Task.CompletedTask;
        // LastError is set here so callers that check it after a false return see why the
        // connection was refused.
        LastError = "Built-in POS printer is only supported on Android POS hardware.";
        return false;
    }

    public async Task<PrintJobResult> SendBytesAsync(byte[] data)
    {
        // IsConnected is not set to true anywhere in this class, so calls stop at this first
        // check.
        if (!IsConnected) return PrintJobResult.Failed("Built-in POS printer is not connected.", 0);
        if (data == null || data.Length == 0) return PrintJobResult.Failed("No print data supplied.", 0);

        await Task.CompletedTask;
        return PrintJobResult.Failed("Unsupported built-in POS printer vendor.", 0);
    }

    public Task DisconnectAsync()
    {
        IsConnected = false;
        return Task.CompletedTask;
    }
}
