using System.Net;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;

public static class Przelewy24IpHelper
{
    public static bool IsAllowed(string remoteIp)
    {
        if (string.IsNullOrWhiteSpace(remoteIp) || !IPAddress.TryParse(remoteIp.Trim(), out var ip))
            return false;

        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();

        foreach (var range in Przelewy24Defaults.NotificationIpRanges)
        {
            if ((IPNetwork.TryParse(range, out var network) && network.Contains(ip)) || (IPAddress.TryParse(range, out var single) && single.Equals(ip)))
                return true;
        }

        return false;
    }
}
