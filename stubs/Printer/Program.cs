// Stand-in for a network receipt printer (raw TCP, as on port 9100 of a real one). It listens on
// 127.0.0.1 and writes the bytes of each connection to its own file, job-0001.bin, job-0002.bin...
// Usage: dotnet run -- --port 9110 --out <folder>
using System.Net;
using System.Net.Sockets;

int port = 9110;
string outDir = "printer-jobs";
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--out") outDir = args[++i];
}
Directory.CreateDirectory(outDir);
int jobs = Directory.GetFiles(outDir, "job-*.bin").Length;

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Printer stand-in listening on 127.0.0.1:{port}, jobs to {Path.GetFullPath(outDir)}");

while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    int job = Interlocked.Increment(ref jobs);
    _ = Task.Run(async () =>
    {
        using (client)
        {
            var path = Path.Combine(outDir, $"job-{job:D4}.bin");
            await using (var file = File.Create(path))
                await client.GetStream().CopyToAsync(file);
            // A bare connect with no bytes (a port probe) leaves no job behind.
            if (new FileInfo(path).Length == 0) { File.Delete(path); return; }
            Console.WriteLine($"Job {job}: {new FileInfo(path).Length} bytes -> {path}");
        }
    });
}
