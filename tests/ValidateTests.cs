using System.Net;
using Xunit;

namespace SolsaRo.KillSwitch.Tests;

/// <summary>The endpoint and resolver rules that the client, the service and the state file share.</summary>
public class ValidateTests
{
    private static bool Server(string ip, string port, string proto) =>
        (bool)Its.Call(Its.Type("Validate"), "Server", ip, port, proto, null, null, null);

    private static bool DnsServer(string ip) => (bool)Its.Call(Its.Type("Validate"), "DnsServer", ip, null);

    [Fact]
    public void APublicServerIsAcceptedAndNormalized()
    {
        var args = new object[] { "2001:DB8::0:1", "00443", "tcp", null, null, null };
        Assert.True((bool)Its.Call(Its.Type("Validate"), "Server", args));
        Assert.Equal(IPAddress.Parse("2001:db8::1"), args[3]);
        Assert.Equal(443, args[4]);
        Assert.Equal("tcp", args[5]);
    }

    [Theory]
    [InlineData("0.1.2.3", "1194", "udp")]          // this network
    [InlineData("10.1.2.3", "1194", "udp")]         // private
    [InlineData("127.0.0.1", "1194", "udp")]        // loopback
    [InlineData("100.64.0.1", "1194", "udp")]       // CGNAT
    [InlineData("169.254.1.1", "1194", "udp")]      // link-local
    [InlineData("172.16.0.1", "1194", "udp")]       // private
    [InlineData("192.168.1.1", "1194", "udp")]      // private
    [InlineData("224.0.0.1", "1194", "udp")]        // multicast
    [InlineData("01.2.3.4", "1194", "udp")]         // leading zero
    [InlineData("::ffff:1.2.3.4", "1194", "udp")]   // embedded dotted IPv4
    [InlineData("::ffff:102:304", "1194", "udp")]   // IPv4-mapped
    [InlineData("::102:304", "1194", "udp")]        // IPv4-compatible
    [InlineData("ff02::1", "1194", "udp")]          // multicast
    [InlineData("fe80::1", "1194", "udp")]          // link-local
    [InlineData("fec0::1", "1194", "udp")]          // site-local
    [InlineData("fd00::1", "1194", "udp")]          // unique local
    [InlineData("1.2.3.4", "0", "udp")]             // port below range
    [InlineData("1.2.3.4", "65536", "udp")]         // port above range
    [InlineData("1.2.3.4", "+1194", "udp")]         // signed port
    [InlineData("1.2.3.4", "1194", "TCP")]          // protocol is case-sensitive
    public void ServerRefuses(string ip, string port, string proto)
    {
        Assert.False(Server(ip, port, proto));
    }

    [Fact]
    public void AResolverMayBePrivate()
    {
        Assert.True(DnsServer("10.8.0.1"));
        Assert.True(DnsServer("fd00::53"));
    }

    [Theory]
    [InlineData("0.0.0.0")]          // this network
    [InlineData("127.0.0.53")]       // loopback
    [InlineData("240.0.0.1")]        // reserved
    [InlineData("169.254.0.1")]      // link-local
    [InlineData("::ffff:808:808")]   // IPv4-mapped
    [InlineData("::1")]              // loopback
    [InlineData("::")]               // unspecified
    [InlineData("ff02::1")]          // multicast
    [InlineData("fe80::1")]          // link-local
    [InlineData("dns.example")]      // not an address
    public void DnsServerRefuses(string ip)
    {
        Assert.False(DnsServer(ip));
    }
}
