using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace SolsaRo.KillSwitch;

/// <summary>
/// One word on disk, so the service can restore the kill switch on its next start.
/// Format: "off" or "on &lt;ip&gt; &lt;port&gt; &lt;tcp|udp&gt;".
///
/// Hardening: the state decides what is restored after a restart, so a low-privileged user must not
/// be able to edit it. The directory is created with an explicit ACL for SYSTEM and Administrators.
/// </summary>
internal sealed class State
{
    /// <summary>
    /// Enabled can be true with Server null when a stored "on" line fails validation, and ToString
    /// then writes plain "on".
    /// </summary>
    public bool Enabled;
    public IPAddress Server;
    public int Port;
    public string Proto;

    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolsaRo VPN");
    private static readonly string FilePath = Path.Combine(Dir, "killswitch.state");
    private static readonly SecurityIdentifier SystemSid =
        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier AdminsSid =
        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

    public override string ToString()
    {
        if (!Enabled) return "off";
        return Server == null ? "on" : "on " + Server + " " + Port + " " + Proto;
    }

    public static State Load()
    {
        var s = new State();
        try
        {
            // Content past 4096 bytes is ignored.
            string raw = SafeFile.ReadAllText(FilePath, 4096);
            if (raw == null) return s;
            raw = raw.Trim();
            if (raw.StartsWith("on"))
            {
                s.Enabled = true;
                // Single-space split: a doubled space yields an empty field and fails the length
                // test.
                var parts = raw.Split(' ');
                IPAddress ip; int port; string proto;
                if (parts.Length == 4 && Validate.Server(parts[1], parts[2], parts[3], out ip, out port, out proto))
                {
                    s.Server = ip; s.Port = port; s.Proto = proto;
                }
            }
        }
        catch (Exception) { /* Unreadable or unsafe state is never reapplied. */ }
        // Any exception before this leaves the default, off.
        return s;
    }

    public void Save()
    {
        EnsureDir();
        // The new state file is constructed in a temporary sibling and exchanged with MOVEFILE_WRITE_THROUGH.
        // A crash leaves either the old or the new complete file, never an empty/partial switch state.
        string tmp = FilePath + ".tmp";
        // WriteNew first removes a leftover .tmp.
        SafeFile.WriteNew(tmp, Encoding.ASCII.GetBytes(ToString()));
        SafeFile.ReplaceWith(tmp, FilePath);
    }

    private static DirectorySecurity DirSecurity()
    {
        var ds = new DirectorySecurity();
        // IsTrustedDir accepts only SYSTEM or Administrators as owner.
        ds.SetOwner(SystemSid);
        ds.SetAccessRuleProtection(true, false);     // no inheritance from a weaker parent
        // Files and subfolders created inside get the same two entries.
        var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        ds.AddAccessRule(new FileSystemAccessRule(SystemSid, FileSystemRights.FullControl, inherit,
                                                 PropagationFlags.None, AccessControlType.Allow));
        ds.AddAccessRule(new FileSystemAccessRule(AdminsSid, FileSystemRights.FullControl, inherit,
                                                 PropagationFlags.None, AccessControlType.Allow));
        return ds;
    }

    private static bool IsTrustedDir(string d)
    {
        // A reparse point is never trusted, whatever owner it reports.
        var attrs = File.GetAttributes(d);
        if ((attrs & FileAttributes.Directory) == 0 || (attrs & FileAttributes.ReparsePoint) != 0) return false;
        // Only the owner is checked, so the ACL is rewritten below.
        var sec = Directory.GetAccessControl(d, AccessControlSections.Owner);
        var owner = (SecurityIdentifier)sec.GetOwner(typeof(SecurityIdentifier));
        // SecurityIdentifier overloads == to compare values.
        return owner == SystemSid || owner == AdminsSid;
    }

    public static void EnsureDir()
    {
        if (SafeFile.Exists(Dir))
        {
            // Already owned by SYSTEM or Administrators: refresh its protection and keep it.
            if (IsTrustedDir(Dir))
            {
                Directory.SetAccessControl(Dir, DirSecurity());
                return;
            }
            // Someone else created this directory, or it is a link to elsewhere. Its state is not ours
            // to trust, so it is set aside whether it is a plain directory or a reparse point.
            string fresh = Dir + ".untrusted-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss")
                         + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Flags 0 never replace an existing name, so a clash throws and Save stops.
            if (!Native.MoveFileExW(Dir, fresh, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        // CreateDirectory does not apply the ACL to a folder that reappeared after the move, hence
        // the second check.
        Directory.CreateDirectory(Dir, DirSecurity());
        if (!IsTrustedDir(Dir)) throw new IOException("ProgramData\\SolsaRo VPN could not be secured");
    }
}
