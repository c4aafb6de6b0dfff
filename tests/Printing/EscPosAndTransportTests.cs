using System.Net;
using System.Net.Sockets;
using Zenvitia.Printing.Abstractions;
using Zenvitia.Printing.Thermal.EscPos;
using Zenvitia.Printing.Transports;

namespace Jasmine.Tests.Printing;

public class EscPosAndTransportTests
{
    private static byte[] ShortReceipt() => new EscPosBuilder()
        .Initialize().AlignCenter().Bold(true).Line("JASMINE").Bold(false)
        .AlignLeft().Row("Tea", "5.00", 20).Cut().Build();

    [Fact]
    public void L1_short_receipt_has_init_alignment_bold_rows_and_cut()
    {
        // ESC @ initializes, ESC a 1 centres, ESC E 1 turns bold on.
        var expected = new List<byte> { 0x1B, 0x40, 0x1B, 0x61, 0x01, 0x1B, 0x45, 0x01 };
        expected.AddRange("JASMINE\n"u8.ToArray());
        expected.AddRange(new byte[] { 0x1B, 0x45, 0x00, 0x1B, 0x61, 0x00 });
        // Width 20 = "Tea" (3) + 13 spaces + "5.00" (4).
        expected.AddRange(System.Text.Encoding.ASCII.GetBytes("Tea" + new string(' ', 13) + "5.00\n"));
        // Cut command GS V with mode 0x41 and feed 0.
        expected.AddRange(new byte[] { 0x1D, 0x56, 0x41, 0x00 });
        Assert.Equal(expected.ToArray(), ShortReceipt());
    }

    [Fact]
    public void L1_row3_splits_width_into_the_three_columns()
    {
        var bytes = new EscPosBuilder().Row3("Burger", "2", "30.00").Build();
        var line = System.Text.Encoding.ASCII.GetString(bytes);
        // Default width 48 = 26 + 7 + 15, with the name left-aligned and quantity and price
        // right-aligned.
        Assert.Equal("Burger".PadRight(26) + "2".PadLeft(7) + "30.00".PadLeft(15) + "\n", line);
    }

    [Fact]
    public async Task L2_network_transport_delivers_exact_bytes_to_listener()
    {
        // Port 0 lets the OS choose a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var payload = ShortReceipt();

        var receive = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var ms = new MemoryStream();
            // Reads until the sender closes, so the 10-second wait ends only after
            // DisconnectAsync.
            await client.GetStream().CopyToAsync(ms);
            return ms.ToArray();
        });

        var transport = new NetworkSocketTransport();
        Assert.True(await transport.ConnectAsync(new PrinterDeviceInfo { Address = "127.0.0.1", Port = port }));
        var result = await transport.SendBytesAsync(payload);
        await transport.DisconnectAsync();

        Assert.True(result.Success, result.Message);
        Assert.Equal(payload.Length, result.BytesSent);
        Assert.Equal(payload, await receive.WaitAsync(TimeSpan.FromSeconds(10)));
        listener.Stop();
    }

    [Fact]
    public async Task L2_network_transport_reports_refused_connection()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping the listener leaves the port closed, so the connect is refused.
        listener.Stop();

        var transport = new NetworkSocketTransport();
        Assert.False(await transport.ConnectAsync(new PrinterDeviceInfo { Address = "127.0.0.1", Port = port }));
        Assert.False(string.IsNullOrEmpty(transport.LastError));
        // Sending without a connection reports failure instead of throwing.
        var result = await transport.SendBytesAsync(new byte[] { 0x1B, 0x40 });
        Assert.False(result.Success);
    }
}
