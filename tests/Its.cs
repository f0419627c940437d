using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using Xunit;

// The WFP stand-in, the registry and the service's threads are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolsaRo.KillSwitch.Tests;

/// <summary>
/// Reaches NorvoTec's private members by reflection, so none is widened for the tests, and runs
/// NorvoTec.exe under mono as users do.
/// </summary>
internal static class Its
{
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    public static readonly Assembly Exe = Assembly.Load("NorvoTec");

    public static Type Type(string name) => Exe.GetType("SolsaRo.KillSwitch." + name, true);

    public static object New(string type) => Activator.CreateInstance(Type(type), true);

    /// <summary>Calls a method of an object, or a static one when target is a Type.</summary>
    public static object Call(object target, string method, params object[] args)
    {
        Type t = target as Type ?? target.GetType();
        try { return t.GetMethod(method, Any).Invoke(target is Type ? null : target, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    public static void Set(object target, string field, object value) => target.GetType().GetField(field, Any).SetValue(target, value);

    public static object Service() => New("KillSwitchService");

    public static string Handle(object service, string line) => (string)Call(service, "Handle", line);

    public static string Reconcile(object state) => (string)Call(Type("KillSwitchService"), "Reconcile", state);

    public static object State(bool enabled, string server = null)
    {
        object s = New("State");
        Set(s, "Enabled", enabled);
        Set(s, "Server", server == null ? null : IPAddress.Parse(server));
        Set(s, "Port", 1194);
        Set(s, "Proto", "udp");
        return s;
    }

    /// <summary>Removes every filter of ours, as --recover and a service stop do, and says how many.</summary>
    public static int RemoveAll()
    {
        using (var fs = (IDisposable)New("FilterSet")) return (int)Call(fs, "Remove", true);
    }

    public static bool DnsRule() => (bool)Call(Type("Nrpt"), "Exists");

    /// <summary>Runs NorvoTec.exe with the arguments; its exit code and what it printed.</summary>
    public static (int, string) Run(params string[] args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Exe.Location + "\" " + string.Join(" ", args));
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        using (Process p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output.Trim());
        }
    }
}
