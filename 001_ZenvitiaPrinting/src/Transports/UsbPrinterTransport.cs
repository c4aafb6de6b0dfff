/*
 * Implements the printer transport contract for USB without touching any USB device. Discovery
 * returns an empty list, connecting always succeeds and records the device, and sending reports
 * success with the payload length. The selected device is the only state that sending checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Zenvitia.Printing.Abstractions;

namespace Zenvitia.Printing.Transports;

public class UsbPrinterTransport : IPrinterTransport
{
    private PrinterDeviceInfo? _currentDevice;

    public PrinterTransportType TransportType => PrinterTransportType.Usb;
    public bool IsConnected { get; private set; } = false;
    public string LastError { get; private set; } = string.Empty;
    public event Action<string>? OnLog;

    private void Log(string msg) => OnLog?.Invoke($"[USB] {DateTime.Now:HH:mm:ss.fff} {msg}");

    public async Task<List<PrinterDeviceInfo>> DiscoverDevicesAsync()
    {
        var list = new List<PrinterDeviceInfo>();
        await Task.CompletedTask;
        return list;
    }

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
        var sw = Stopwatch.StartNew();
        // Only ConnectAsync sets the device, and DisconnectAsync does not clear it. After a
        // disconnect, sends still report success even though IsConnected is false.
        if (_currentDevice == null) return PrintJobResult.Fail("No USB device selected.", sw.ElapsedMilliseconds);

        await Task.CompletedTask;
        sw.Stop();
        return PrintJobResult.Ok(data.Length, sw.ElapsedMilliseconds, "USB Mock Dispatch.");
    }

    public Task DisconnectAsync()
    {
        IsConnected = false;
        return Task.CompletedTask;
    }
}
