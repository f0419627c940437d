using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace SolsaRo.KillSwitch;

/// <summary>
/// Checks endpoints that arrive as untrusted text before they are used.
///
/// A server is rejected when it is this-network, private, CGNAT, loopback, link-local, multicast or
/// reserved, or an IPv4-mapped, IPv4-compatible, site-local or unique-local IPv6 address. Also rejected
/// are a protocol other than tcp/udp and a port outside 1-65535.
/// </summary>
internal static class Validate
{
    private static readonly Regex V4 = new Regex(@"^(25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9]?[0-9])(\.(25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9]?[0-9])){3}$");
    /// <summary>
    /// Hex digits and colons only, at most 39 chars (8 groups of 4 plus 7 colons): no zone id,
    /// brackets or embedded dotted IPv4.
    /// </summary>
    private static readonly Regex V6 = new Regex(@"^[0-9A-Fa-f:]{2,39}$");
    /// <summary>
    /// Unsigned, at most 99999, so int.Parse cannot overflow or see a sign.
    /// </summary>
    private static readonly Regex PortRe = new Regex(@"^[0-9]{1,5}$");

    /// <summary>True if the address is a public, usable endpoint.</summary>
    public static bool IsAllowedServer(IPAddress a)
    {
        byte[] b = a.GetAddressBytes();
        if (a.AddressFamily == AddressFamily.InterNetwork)
        {
            if (b[0] == 0 || b[0] == 10 || b[0] == 127) return false;            // this-net, private, loopback
            // Second octet 64-127: 100.100 gives 0x64 & 0xC0 = 0x40 and is refused, while 100.128
            // gives 0x80 and passes.
            if (b[0] == 100 && (b[1] & 0xC0) == 64) return false;               // 100.64/10 CGNAT
            if (b[0] == 169 && b[1] == 254) return false;                       // link-local
            // Second octet 16-31 only.
            if (b[0] == 172 && (b[1] & 0xF0) == 16) return false;               // 172.16/12
            if (b[0] == 192 && b[1] == 168) return false;                       // 192.168/16
            if (b[0] >= 224) return false;                                      // multicast / reserved
            return true;
        }
        if (a.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (a.IsIPv4MappedToIPv6) return false;
            bool zero = true;
            // Ten leading zero bytes cover ::/80. Mapped ::ffff:a.b.c.d has 0xFF in bytes 10-11
            // and is caught above instead.
            for (int i = 0; i < 10; i++) if (b[i] != 0) { zero = false; break; }
            if (zero) return false;                                             // ::, ::1 and IPv4-compatible
            if (b[0] == 0xFF) return false;                                     // multicast
            if (b[0] == 0xFE && (b[1] & 0xC0) == 0x80) return false;            // link-local
            if (b[0] == 0xFE && (b[1] & 0xC0) == 0xC0) return false;            // site-local (deprecated)
            // Matches both fc and fd.
            if ((b[0] & 0xFE) == 0xFC) return false;                            // unique local fc00::/7
            return true;
        }
        return false;
    }

    public static bool Server(string ipText, string portText, string protoText,
                              out IPAddress ip, out int port, out string proto)
    {
        ip = null; port = 0; proto = null;
        if (ipText == null || portText == null || protoText == null) return false;
        if (!V4.IsMatch(ipText) && !(ipText.Contains(":") && V6.IsMatch(ipText))) return false;
        IPAddress a;
        if (!IPAddress.TryParse(ipText, out a)) return false;
        if (a.AddressFamily != AddressFamily.InterNetwork && a.AddressFamily != AddressFamily.InterNetworkV6) return false;
        if (!IsAllowedServer(a)) return false;
        if (!PortRe.IsMatch(portText)) return false;
        int p = int.Parse(portText);                        // 5 digits max, cannot overflow
        if (p < 1 || p > 65535) return false;
        // Case-sensitive: "TCP" is refused.
        if (protoText != "tcp" && protoText != "udp") return false;
        // Outputs are set only here; every failure leaves null, 0 and null.
        ip = a; port = p; proto = protoText;
        return true;
    }

    /// <summary>A resolver address. Wider than Server(): private addresses are accepted, because a
    /// resolver commonly sits on the local network. This-network, loopback, multicast, reserved,
    /// link-local, IPv4-mapped and the unspecified IPv6 address are refused.</summary>
    public static bool DnsServer(string text, out IPAddress ip)
    {
        ip = null;
        if (text == null) return false;
        if (!V4.IsMatch(text) && !(text.Contains(":") && V6.IsMatch(text))) return false;
        IPAddress a;
        if (!IPAddress.TryParse(text, out a)) return false;
        byte[] b = a.GetAddressBytes();
        if (a.AddressFamily == AddressFamily.InterNetwork)
        {
            // Private ranges, including 10/8, 172.16/12, 192.168/16 and 100.64/10, pass here.
            if (b[0] == 0 || b[0] == 127 || b[0] >= 224) return false;         // this-net, loopback, multicast+
            if (b[0] == 169 && b[1] == 254) return false;                      // link-local
        }
        else if (a.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // Only :: and ::1 are refused among low IPv6 addresses; site-local and fc00::/7 pass.
            if (a.IsIPv4MappedToIPv6 || IPAddress.IPv6Loopback.Equals(a) || IPAddress.IPv6Any.Equals(a)) return false;
            if (b[0] == 0xFF) return false;                                    // multicast
            if (b[0] == 0xFE && (b[1] & 0xC0) == 0x80) return false;           // link-local
        }
        else return false;
        ip = a;
        return true;
    }
}
