/*
 * Implements the printer transport contract for Bluetooth without any radio I/O. Discovery yields
 * one fixed placeholder device, connecting always succeeds, and sending reports success for any
 * non-empty payload. This lets the rest of the printing pipeline run end to end with a Bluetooth
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Zenvitia.Printing.Abstractions;

namespace Zenvitia.Printing.Transports;

public class BluetoothPrinterTransport : IPrinterTransport
{
    /// <summary>
    /// This field is set by ConnectAsync and is not read anywhere in this class.
    /// </summary>
    private PrinterDeviceInfo? _currentDevice;

    public PrinterTransportType TransportType => PrinterTransportType.Bluetooth;
    public bool IsConnected { get; private set; } = false;
    public string LastError { get; private set; } = string.Empty;
    public event Action<string>? OnLog;

    private void Log(string msg) => OnLog?.Invoke($"[BT] {DateTime.Now:HH:mm:ss.fff} {msg}");

    public async Task<List<PrinterDeviceInfo>> DiscoverDevicesAsync()
    {
        // Nothing is ever added before the count check, so every call returns exactly the one
        // placeholder entry below.
        var list = new List<PrinterDeviceInfo>();
        await Task.CompletedTask;

        // Fall back to a default Bluetooth device when none were found:
        if (list.Count == 0)
        {
            list.Add(new PrinterDeviceInfo
            {
                TransportType = PrinterTransportType.Bluetooth,
                Name = "Default BT Thermal (SPP)",
                Address = "00:11:22:33:44:55",
                Details = "Standard Bluetooth SPP Endpoint"
            });
        }
        return list;
    }

    /// <summary>
    /// Always reports success and sets IsConnected without contacting the device.
    /// </summary>
    public async Task<bool> ConnectAsync(PrinterDeviceInfo device)
    {
        _currentDevice = device;
        LastError = string.Empty;
        await Task.CompletedTask;
        IsConnected = true;
        return true;
    }

    public async Task<PrintJobResult> SendBytesAsync(byte[] data)
    {
        // This is the only check made. SendBytesAsync does not look at IsConnected, so sending
        // works even before ConnectAsync.
        if (data == null || data.Length == 0)
            return PrintJobResult.Fail("Empty print payload.", 0);

        // No work happens between start and stop, so the reported latency is effectively zero.
        var sw = Stopwatch.StartNew();
        await Task.CompletedTask;
        sw.Stop();
        return PrintJobResult.Ok(data.Length, sw.ElapsedMilliseconds, "Bluetooth Mock Dispatch.");
    }

    public Task DisconnectAsync()
    {
        IsConnected = false;
        return Task.CompletedTask;
    }
}
