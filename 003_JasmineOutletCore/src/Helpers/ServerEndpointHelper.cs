using System.Net;
using System.Net.NetworkInformation;

namespace Jasmine.Outlet.Core.Helpers;

public static class ServerEndpointHelper
{
    /// <summary>
    /// يحلل عنوان API الحالي إلى مخطط العنوان والمضيف والمنفذ مع توفير القيم الافتراضية عند الحاجة.
    /// </summary>
    public static (string Scheme, string Host, int Port) ParseEndpoint(string? serverUrl, int defaultPort = 5151)
    {
        // Null, empty or whitespace input falls back to the same default endpoint as an
        // unparseable one, always on the default port.
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return ("http", "192.168.1.10", defaultPort);
        }

        var trimmed = serverUrl.Trim();

        if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = "http://" + trimmed;
        }

        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            var port = uri.IsDefaultPort ? defaultPort : uri.Port;
            return (uri.Scheme, uri.Host, port);
        }

        return ("http", "192.168.1.10", defaultPort);
    }

    /// <summary>
    /// يستخرج الجزء الظاهر من العنوان الحالي: مضيف أو IP دون بقية البروتوكول أو المنفذ.
    /// </summary>
    public static string ExtractHostOrIp(string? serverUrl)
        => ParseEndpoint(serverUrl).Host;

    /// <summary>
    /// يبني عنوانًا جديدًا بناءً على النص المُدخل:
    /// - إذا كان عنوانًا كاملاً (http:// أو https://) يعيده كما هو مع ضمان الشرطة أخيرة.
    /// - إذا كان رقم مكوّن من خانة بين 1 و 254 نحسب السبورة من سبورة العنوان الحالي،
    ///   مع fallback في حال فشل استخراجها.
    /// - إذا كان IP كامل أو مضيف فحسب نحافظ على المخطط والمنفذ.
    /// </summary>
    public static string ApplyNewIpOrHost(string? existingServerUrl, string newInput)
    {
        if (string.IsNullOrWhiteSpace(newInput))
        {
            return existingServerUrl ?? "http://192.168.1.10:5151/";
        }

        var input = newInput.Trim();
        // Full URLs are returned as typed, apart from the trailing slash; the scheme and port of
        // the existing URL are not applied to them.
        if (input.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return input.EndsWith('/') ? input : input + "/";
        }

        var (scheme, hostOrIp, port) = ParseEndpoint(existingServerUrl);
        if (int.TryParse(input, out var lastOctet) && lastOctet is >= 1 and <= 254)
        {
            // The subnet of the current server comes first; the first private subnet of this
            // device is used only when the current host is not an IPv4 address or is loopback.
            var subnetBase = TryGetSubnetPrefix(hostOrIp)
                ?? GetDeviceLocalSubnetPrefixes().FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(subnetBase))
            {
                return $"{scheme}://{subnetBase}{lastOctet}:{port}/";
            }
        }

        if (input.Contains(':') && Uri.TryCreate(scheme + "://" + input + "/", UriKind.Absolute, out var parsedWithPort))
        {
            return $"{scheme}://{parsedWithPort.Host}:{parsedWithPort.Port}/";
        }

        var cleanedHost = input.TrimEnd('/');
        return $"{scheme}://{cleanedHost}:{port}/";
    }

    /// <summary>
    /// يقدّم قائمة سبوردة اقتراحية بناءً على العنوان الحالي ثم أي شبكات محلية مرتبطة بالجهاز.
    /// </summary>
    public static List<string> GetCandidateSubnetPrefixes(string? existingServerUrl)
    {
        var options = new List<string>();
        var existingSubnet = TryGetSubnetPrefix(ParseEndpoint(existingServerUrl).Host);
        if (!string.IsNullOrWhiteSpace(existingSubnet))
        {
            options.Add(existingSubnet);
        }

        foreach (var subnet in GetDeviceLocalSubnetPrefixes())
        {
            if (!options.Contains(subnet, StringComparer.OrdinalIgnoreCase))
            {
                options.Add(subnet);
            }
        }

        // The list is never empty, so callers can always take the first entry.
        if (options.Count == 0)
        {
            options.Add("192.168.1.");
        }

        return options;
    }

    /// <summary>
    /// يستخرج السبوردة (ثلاث خانات ثم نقطة) إذا كان النص الأساسي عبارة عن IP.
    /// </summary>
    public static string? TryGetSubnetPrefix(string? ipOrHost)
    {
        if (string.IsNullOrWhiteSpace(ipOrHost))
        {
            return null;
        }

        if (IPAddress.TryParse(ipOrHost.Trim(), out var addr) && addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var bytes = addr.GetAddressBytes();
            return bytes[0] == 127
                ? null
                : $"{bytes[0]}.{bytes[1]}.{bytes[2]}.";
        }

        return null;
    }

    /// <summary>
    /// Only interfaces that are up and not loopback count, and only IPv4 addresses in 10.x, 172.16
    /// to 172.31, or 192.168.x. Each /24 prefix is listed once.
    /// </summary>
    private static List<string> GetDeviceLocalSubnetPrefixes()
    {
        var prefixes = new List<string>();

        // Interface enumeration can throw on some platforms; any failure returns whatever prefixes
        // were gathered so far, possibly none.
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    var bytes = unicast.Address.GetAddressBytes();
                    var isPrivateRange = bytes[0] == 192 && bytes[1] == 168;

                    if (!isPrivateRange)
                    {
                        isPrivateRange = bytes[0] == 10 || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31);
                    }

                    if (!isPrivateRange)
                    {
                        continue;
                    }

                    var subnet = $"{bytes[0]}.{bytes[1]}.{bytes[2]}.";
                    if (!prefixes.Contains(subnet, StringComparer.OrdinalIgnoreCase))
                    {
                        prefixes.Add(subnet);
                    }
                }
            }
        }
        catch
        {
            // ignore network discovery errors
        }

        return prefixes;
    }
}
