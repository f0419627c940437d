/*
 * Sets the NRPT rule with one IPv4 and one IPv6 resolver, checks it is found, then checks that
 * Clear returns true once and false when no rule is left.
 */
using System.Collections.Generic;
using System.Net;
using Xunit;

namespace SolsaRo.KillSwitch.Tests;

/// <summary>The NRPT rule in the registry (Mono's own registry off Windows).</summary>
public class NrptTests
{
    [Fact]
    public void TheRuleIsSetFoundAndClearedOnce()
    {
        System.Type nrpt = Its.Type("Nrpt");
        Its.Call(nrpt, "Set", new List<IPAddress> { IPAddress.Parse("10.8.0.1"), IPAddress.Parse("fd00::53") });
        Assert.True(Its.DnsRule());
        Assert.True((bool)Its.Call(nrpt, "Clear"));
        Assert.False(Its.DnsRule());
        Assert.False((bool)Its.Call(nrpt, "Clear"));
    }
}
