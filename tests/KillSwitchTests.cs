using System;
using System.Collections.Generic;
using Xunit;

namespace SolsaRo.KillSwitch.Tests;

/// <summary>
/// The kill switch on and off: Reconcile through FilterSet and the WFP stand-in, and the service's
/// start, stop, shutdown and DNS watch.
/// </summary>
public class KillSwitchTests : IDisposable
{
    public void Dispose()
    {
        Its.RemoveAll();
        Its.Call(Its.Type("Nrpt"), "Clear");
    }

    private static void SetDnsRule() =>
        Its.Call(Its.Type("Nrpt"), "Set", new List<System.Net.IPAddress> { System.Net.IPAddress.Parse("10.8.0.1") });

    [Fact]
    public void OnAppliesItsFiltersAndOffRemovesThem()
    {
        // Four layers, each with a block and a loopback permit, and the server's permit.
        Assert.Equal("applied 9 filters (tunnel adapters: 0)", Its.Reconcile(Its.State(true, "1.2.3.4")));
        Assert.Equal("applied 9 filters (tunnel adapters: 0)", Its.Reconcile(Its.State(true, "1.2.3.4")));
        Assert.Equal(9, Its.RemoveAll());

        Assert.Equal("applied 8 filters (tunnel adapters: 0)", Its.Reconcile(Its.State(true)));
        Assert.Equal("applied 9 filters (tunnel adapters: 0)", Its.Reconcile(Its.State(true, "2001:db8::1")));
        Assert.Equal("removed 9 filters", Its.Reconcile(Its.State(false)));
        Assert.Equal("removed 0 filters", Its.Reconcile(Its.State(false)));
    }

    [Fact]
    public void EachTunnelAdapterGetsAPermitOnEveryLayer()
    {
        using (var fs = (IDisposable)Its.New("FilterSet"))
            Assert.Equal(16, Its.Call(fs, "Apply", null, 0, 0, new List<ulong> { 1UL << 24, 2UL << 24 }));
    }

    [Fact]
    public void StartReconcilesToTheSavedStateAndStopClearsEverything()
    {
        Its.Reconcile(Its.State(true, "1.2.3.4"));
        SetDnsRule();
        object service = Its.Service();
        Its.Call(service, "OnStart", new object[] { new string[0] });
        // No state is saved here, so the switch starts off; no tunnel is up, so the rule goes.
        Assert.Equal("ok off", Its.Handle(service, "status"));
        Assert.False(Its.DnsRule());

        Its.Reconcile(Its.State(true, "1.2.3.4"));
        SetDnsRule();
        Its.Call(service, "OnStop");
        Assert.Equal(0, Its.RemoveAll());
        Assert.False(Its.DnsRule());
    }

    [Fact]
    public void ShutdownKeepsTheFiltersAndClearsTheDnsRule()
    {
        Its.Reconcile(Its.State(true, "1.2.3.4"));
        SetDnsRule();
        Its.Call(Its.Service(), "OnShutdown");
        Assert.True(Its.DnsRule() == false && Its.RemoveAll() == 9);
    }

    [Fact]
    public void DnsWatchRemovesTheRuleOnceNoTunnelIsUp()
    {
        object service = Its.Service();
        Its.Call(service, "OnStart", new object[] { new string[0] });
        try
        {
            SetDnsRule();
            DateTime deadline = DateTime.UtcNow.AddSeconds(12);
            while (Its.DnsRule() && DateTime.UtcNow < deadline) System.Threading.Thread.Sleep(200);
            Assert.False(Its.DnsRule());
        }
        finally { Its.Call(service, "OnStop"); }
    }

    [Fact]
    public void RecoverRemovesTheFiltersWithoutTheService()
    {
        Its.Reconcile(Its.State(true, "1.2.3.4"));
        // Saving "off" needs Windows file handles, so here the removal alone is checked.
        Its.Call(Its.Type("KillSwitchService"), "Recover");
        Assert.Equal(0, Its.RemoveAll());
    }
}
