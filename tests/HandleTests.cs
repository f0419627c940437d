/*
 * Drives the service's Handle with one protocol line at a time through reflection and compares the
 * reply strings. Each test takes a fresh KillSwitchService whose state is off, then covers status,
 * refused commands, the dns command's need for a tunnel and the adapters command with and without
 * tapctl.exe.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace SolsaRo.KillSwitch.Tests;

/// <summary>The pipe protocol's commands, answered by the service's Handle.</summary>
public class HandleTests
{
    /// <summary>
    /// Sets the state to off so status and the dns checks start from a known state.
    /// </summary>
    private static object Service()
    {
        object s = Its.Service();
        Its.Set(s, "state", Its.State(false));
        return s;
    }

    [Fact]
    public void StatusAnswersTheState()
    {
        object s = Service();
        Assert.Equal("ok off", Its.Handle(s, "status"));
        Its.Set(s, "state", Its.State(true, "1.2.3.4"));
        Assert.Equal("ok on", Its.Handle(s, "status"));
    }

    [Fact]
    public void UnknownCommandsAndInvalidArgumentsAreRefused()
    {
        object s = Service();
        Assert.Equal("error unknown command", Its.Handle(s, "reboot"));
        Assert.Equal("error invalid arguments", Its.Handle(s, "enable 192.168.1.1 1194 udp"));
        Assert.Equal("error invalid arguments", Its.Handle(s, "dns 9.9.9.9 224.0.0.1"));
    }

    [Fact]
    public void DnsNeedsATunnelUpAndDnsOffRemovesTheRule()
    {
        object s = Service();
        // The refusal must leave no NRPT rule behind.
        Assert.Equal("error no SolsaRo tunnel is up", Its.Handle(s, "dns 9.9.9.9"));
        Assert.False(Its.DnsRule());

        // The rule is written directly through Nrpt.Set, without Handle, so that dns-off has one
        // to remove.
        Its.Call(Its.Type("Nrpt"), "Set", new List<IPAddress> { IPAddress.Parse("9.9.9.9") });
        Assert.Equal("ok dns off", Its.Handle(s, "dns-off"));
        Assert.False(Its.DnsRule());
    }

    [Fact]
    public void AdaptersNeedsTapctlAndIsNotStalledByItsOutput()
    {
        Assert.Equal("error tapctl.exe is missing, reinstall SolsaRo VPN", Its.Handle(Service(), "adapters"));

        // A tapctl that writes more error output than a pipe holds and creates no adapter.
        string engine = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Its.Exe.Location)), "engine");
        string tapctl = Path.Combine(engine, "tapctl.exe");
        Directory.CreateDirectory(engine);
        // The shell script writes 200000 bytes of 'x' to stderr and then exits.
        File.WriteAllText(tapctl, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' x >&2\n");
        try
        {
            // Making the script executable needs a Unix shell and chmod.
            Process.Start("chmod", "+x \"" + tapctl + "\"").WaitForExit();
            Task<string> answer = Task.Run(() => Its.Handle(Service(), "adapters"));
            // Running Handle on a task and waiting at most 30 seconds turns a hang into a failed
            // assertion instead of a stalled test run.
            Assert.True(answer.Wait(30000), "adapters hangs on tapctl's output");
            Assert.Equal("error could not create the ovpn-dco adapter", answer.Result);
        }
        finally { Directory.Delete(engine, true); }
    }
}
