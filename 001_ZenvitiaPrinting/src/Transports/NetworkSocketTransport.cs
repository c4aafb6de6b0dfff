/*
 * Sends ESC/POS bytes to a printer over a raw TCP socket, usually port 9100. ConnectAsync tears
 * down any previous socket, connects with a 4-second guard and keeps the stream open.
 * SendBytesAsync writes the entire payload and flushes it. The last device passed to ConnectAsync
 * is remembered, so a send on a dropped or closed socket first reconnects to it. Any socket error
 * closes the connection, so the next send starts from a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading.Tasks;
using Zenvitia.Printing.Abstractions;

namespace Zenvitia.Printing.Transports;

public class NetworkSocketTransport : IPrinterTransport
{
    private TcpClient? _client;
    private NetworkStream? _stream;
    private PrinterDeviceInfo? _currentDevice;

    public PrinterTransportType TransportType => PrinterTransportType.Network;
    /// <summary>
    /// TcpClient.Connected reflects the socket's state as of its last I/O, so a peer that has
    /// quietly dropped may still read as connected until a write fails.
    /// </summary>
    public bool IsConnected => _client?.Connected ?? false;
    public string LastError { get; private set; } = string.Empty;
    public event Action<string>? OnLog;

    private void Log(string msg) => OnLog?.Invoke($"[NET] {DateTime.Now:HH:mm:ss.fff} {msg}");

    public async Task<bool> ConnectAsync(PrinterDeviceInfo device)
    {
        _currentDevice = device;
        LastError = string.Empty;

        try
        {
            // Releasing the old socket first means a reconnect never leaks the previous client or
            // stream. _currentDevice is not cleared by this call.
            await DisconnectAsync();
            int port = device.Port > 0 ? device.Port : 9100;
            Log($"Connecting to TCP socket {device.Address}:{port}...");

            _client = new TcpClient { SendTimeout = 5000, ReceiveTimeout = 5000 };
            var connectTask = _client.ConnectAsync(device.Address, port);

            // 4-second connect timeout guard:
            if (await Task.WhenAny(connectTask, Task.Delay(4000)) != connectTask)
            {
                LastError = $"Connection timed out after 4000ms connecting to {device.Address}:{port}";
                Log(LastError);
                _client.Close();
                _client = null;
                return false;
            }

            // Awaiting the finished task again rethrows a connection failure, which the catch
            // below turns into LastError and a false return.
            await connectTask;
            _stream = _client.GetStream();
            Log($"Successfully connected to {device.Address}:{port}.");
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Log($"Socket connection failed: {ex.Message}");
            await DisconnectAsync();
            return false;
        }
    }

    public async Task<PrintJobResult> SendBytesAsync(byte[] data)
    {
        var sw = Stopwatch.StartNew();
        if (!IsConnected || _stream == null)
        {
            // Auto-reconnect needs an earlier ConnectAsync call. With no remembered device,
            // sending fails at once instead of trying to connect.
            if (_currentDevice != null)
            {
                Log("Auto-reconnecting TCP socket before dispatch...");
                if (!await ConnectAsync(_currentDevice))
                    return PrintJobResult.Fail(LastError, sw.ElapsedMilliseconds);
            }
            else return PrintJobResult.Fail("Printer socket is not connected.", sw.ElapsedMilliseconds);
        }

        try
        {
            Log($"Sending {data.Length} bytes over TCP socket 9100...");
            await _stream.WriteAsync(data, 0, data.Length);
            await _stream.FlushAsync();
            sw.Stop();
            Log($"Successfully dispatched {data.Length} bytes in {sw.ElapsedMilliseconds}ms.");
            return PrintJobResult.Ok(data.Length, sw.ElapsedMilliseconds, "Print job dispatched successfully.");
        }
        catch (Exception ex)
        {
            sw.Stop();
            LastError = ex.Message;
            Log($"Socket transmission failed: {ex.Message}");
            // Dropping the socket after a write error forces the next send through the reconnect
            // path above.
            await DisconnectAsync();
            return PrintJobResult.Fail(ex.Message, sw.ElapsedMilliseconds);
        }
    }

    public Task DisconnectAsync()
    {
        try
        {
            // Close errors are swallowed, and the finally block still nulls both fields so
            // IsConnected reports false afterwards.
            _stream?.Close(); _stream?.Dispose();
            _client?.Close(); _client?.Dispose();
        }
        catch { }
        finally
        {
            _stream = null;
            _client = null;
        }
        return Task.CompletedTask;
    }

    public Task<List<PrinterDeviceInfo>> DiscoverDevicesAsync()
    {
        return Task.FromResult(new List<PrinterDeviceInfo>());
    }
}
