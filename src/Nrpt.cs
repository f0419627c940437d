using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.Win32;

namespace SolsaRo.KillSwitch;

/// <summary>
/// One NRPT rule that covers all names and sends them only to the chosen resolvers.
/// It is written under the Group Policy key when that key already exists, otherwise under the
/// DNS client's local key.
/// </summary>
internal static class Nrpt
{
    /// <summary>
    /// Clear deletes only this subkey.
    /// </summary>
    private const string RuleName = "SolsaRoVPN";
    private const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient\DnsPolicyConfig";
    private const string LocalKey = @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig";

    private static RegistryKey Hklm()
    {
        // The 64-bit view keeps the paths the same whether the process runs as 32- or 64-bit.
        return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
    }

    private static bool PolicyKeyExists()
    {
        using (var hk = Hklm())
        using (var k = hk.OpenSubKey(PolicyKey))
        {
            return k != null;
        }
    }

    public static void Set(IList<IPAddress> servers)
    {
        var list = new List<string>();
        // Addresses are written as given. An empty list gives an empty server string.
        foreach (var ip in servers) list.Add(ip.ToString());

        // Apply receives the same choice so the policy refresh matches where the rule went.
        bool gpol = PolicyKeyExists();
        string path = gpol ? PolicyKey : LocalKey;

        using (var hk = Hklm())
        using (var k = hk.CreateSubKey(path))
        using (var r = k.CreateSubKey(RuleName))
        {
            // "." as a namespace matches every name.
            r.SetValue("Name", new[] { "." }, RegistryValueKind.MultiString);
            r.SetValue("GenericDNSServers", string.Join(";", list.ToArray()), RegistryValueKind.String);
            r.SetValue("ConfigOptions", 0x00000008, RegistryValueKind.DWord);
            r.SetValue("Version", 2, RegistryValueKind.DWord);
        }
        Apply(gpol);
    }

    /// <summary>True if our rule is present under either key. Nothing is written.</summary>
    public static bool Exists()
    {
        using (var hk = Hklm())
        {
            foreach (var root in new[] { PolicyKey, LocalKey })
            {
                using (var k = hk.OpenSubKey(root + "\\" + RuleName))
                {
                    if (k != null) return true;
                }
            }
        }
        return false;
    }

    /// <summary>Removes only our named rule under either key, leaving other rules in place.</summary>
    public static bool Clear()
    {
        bool removed = false;
        using (var hk = Hklm())
        {
            foreach (var root in new[] { PolicyKey, LocalKey })
            {
                using (var k = hk.OpenSubKey(root, true))
                {
                    if (k == null) continue;
                    // The test key is disposed before the delete.
                    using (var r = k.OpenSubKey(RuleName)) { if (r == null) continue; }
                    k.DeleteSubKeyTree(RuleName, false);
                    removed = true;
                }
            }
        }
        // Refresh only when something changed. Existence is checked after deleting, since only the
        // rule subkey goes.
        if (removed) Apply(PolicyKeyExists());
        return removed;
    }

    private static void Apply(bool gpol)
    {
        if (gpol)
        {
            Native.RefreshPolicyEx(true, 0x00000001);
        }

        // Ask the DNS client to re-read its parameters, then drop cached answers.
        IntPtr scm = Native.OpenSCManagerW(null, null, Native.SC_MANAGER_CONNECT);
        // Each step that fails to open is skipped, and Apply reports nothing.
        if (scm != IntPtr.Zero)
        {
            try
            {
                IntPtr svc = Native.OpenServiceW(scm, "Dnscache", Native.SERVICE_PAUSE_CONTINUE);
                if (svc != IntPtr.Zero)
                {
                    try
                    {
                        Native.SERVICE_STATUS st;
                        Native.ControlService(svc, Native.SERVICE_CONTROL_PARAMCHANGE, out st);
                    }
                    finally { Native.CloseServiceHandle(svc); }
                }
            }
            finally { Native.CloseServiceHandle(scm); }
        }
        // A failed flush must not stop a rule change already written.
        try { Native.DnsFlushResolverCache(); } catch { }
    }
}
