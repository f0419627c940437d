using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SolsaRo.KillSwitch
{
    /// <summary>
    /// SYSTEM service that owns the kill-switch filters.
    /// Commands arrive over a named pipe ACL'ed to SYSTEM and interactive users.
    /// <para>On machine shutdown the filters are KEPT deliberately: removing the block while
    /// other services may still be running could expose plaintext traffic.</para>
    /// </summary>
    sealed class KillSwitchService : ServiceBase
    {
        /// <summary>
        /// This string is both the service name and the pipe name. The client looks up the service
        /// PID under it and connects to the pipe of the same name, so renaming it changes both ends
        /// at once.
        /// </summary>
        public const string Name = "NorvoTec";
        const string PipeName = Name;
        /// <summary>
        /// This loop holds at most one listening instance plus the one being served, which stays
        /// well under this limit.
        /// </summary>
        const uint MaxPipeInstances = 4;

        static readonly string LogPath = Path.Combine(State.Dir, "killswitch.log");
        static readonly object Gate = new object();
        /// <summary>
        /// An adapter is matched by its exact alias. TunnelLuids and TunnelUp both read this list,
        /// so an alias missing here is neither exempted from the filters nor counted as an Up
        /// tunnel.
        /// </summary>
        static readonly string[] TunnelAdapters = { "SolsaRo VPN (DCO)", "SolsaRo VPN (Wintun)", "SolsaRo VPN" };
        // The adapters the 'adapters' command creates when they are missing, in tiered order.
        static readonly string[] AdapterHwids = { "ovpn-dco", "wintun" };
        /// <summary>
        /// This list runs parallel to AdapterHwids by index: entry i is created with hwid i.
        /// </summary>
        static readonly string[] AdapterNames = { "SolsaRo VPN (DCO)", "SolsaRo VPN (Wintun)" };

        Thread pipeThread;
        State state;
        string lastPipeError;
        readonly ManualResetEvent stop = new ManualResetEvent(false);

        public KillSwitchService()
        {
            ServiceName = Name;
            CanStop = true;
            CanShutdown = true;
            AutoLog = false;
        }

        public static void Log(string msg)
        {
            try
            {
                State.EnsureDir();
                // Once the log passes 256 KiB (262144 bytes) it is deleted and restarted, so it
                // never grows much beyond that plus one line.
                if (SafeFile.LengthOrZero(LogPath) > 256 * 1024) SafeFile.DeleteEntry(LogPath);
                SafeFile.Append(LogPath, Encoding.UTF8.GetBytes(DateTime.Now.ToString("s") + " " + msg + Environment.NewLine));
            }
            catch { }
        }

        // ---- reconciliation ----------------------------------------------------

        static List<ulong> TunnelLuids()
        {
            // LUIDs of every tunnel adapter present on the system, handed to the filter set.
            var luids = new List<ulong>();
            foreach (string alias in TunnelAdapters)
            {
                ulong luid;
                // An alias that does not resolve, or resolves to LUID 0, is skipped. With no
                // tunnel adapters present the list is empty.
                if (Wfp.ConvertInterfaceAliasToLuid(alias, out luid) == 0 && luid != 0) luids.Add(luid);
            }
            return luids;
        }

        static int ProtoNumber(string proto)
        {
            // These are the IP protocol numbers: 6 for TCP, 17 for UDP. Any value other than
            // exactly "tcp" yields 17.
            return proto == "tcp" ? 6 : 17;
        }

        // True while any SolsaRo tunnel adapter is Up, the only state in which a
        // SolsaRo "Connected" is possible. Cheap enough to poll once per DNS tick.
        static bool TunnelUp()
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus == OperationalStatus.Up && Array.IndexOf(TunnelAdapters, ni.Name) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The NRPT rule must not outlive the connection that justified it: with the
        /// kill switch off it would leave hostnames unresolved until Disconnect, and with
        /// it on it would point at an unreachable resolver forever. This thread removes
        /// the rule once no tunnel adapter is Up. Cheap (5s poll).
        /// </summary>
        void DnsWatch()
        {
            // WaitOne returns true as soon as stop is set, so the thread exits within one 5 s
            // tick.
            while (!stop.WaitOne(5000))
            {
                try
                {
                    // The existence check and the removal run under the gate so a concurrent "dns"
                    // command cannot set a rule between them.
                    lock (Gate)
                    {
                        if (Nrpt.Exists() && !TunnelUp())
                            if (Nrpt.Clear()) Log("dns: no SolsaRo tunnel is up, rule removed");
                    }
                }
                catch (Exception ex) { Log("dns watch: " + ex.Message); }
            }
        }

        /// <summary>
        /// Removes the DNS rule and logs the outcome. Used on start (when no tunnel adapter
        /// is Up), on stop and on shutdown, so a leftover rule does not keep steering DNS
        /// into a dead resolver.
        /// </summary>
        static void ClearDnsRule(string when)
        {
            try { if (Nrpt.Clear()) Log(when + ": DNS rule removed"); }
            catch (Exception ex) { Log(when + ": DNS rule removal failed: " + ex.Message); }
        }

        static bool AdapterExists(string alias)
        {
            ulong luid;
            return Wfp.ConvertInterfaceAliasToLuid(alias, out luid) == 0 && luid != 0;
        }

        static string TapctlPath()
        {
            string self = Assembly.GetExecutingAssembly().Location;
            // The executable sits one folder below the app folder. For example,
            // <app>\x\NorvoTec.exe resolves to <app>\engine\tapctl.exe.
            string appDir = Path.GetDirectoryName(Path.GetDirectoryName(self));
            return Path.Combine(Path.Combine(appDir, "engine"), "tapctl.exe");
        }

        // Creates whichever tunnel adapters are missing with tapctl; an adapter that already
        // exists is skipped. Returns a one-line result for the client.
        static string EnsureAdapters()
        {
            var created = new List<string>();
            for (int i = 0; i < AdapterNames.Length; i++)
            {
                if (AdapterExists(AdapterNames[i])) continue;
                // The path is resolved only when an adapter is missing, so "ok adapters present"
                // never depends on tapctl being installed.
                string tapctl = TapctlPath();
                // This returns early, so adapters already created in this call are left in place
                // but are not reported.
                if (!File.Exists(tapctl)) return "error tapctl.exe is missing, reinstall SolsaRo VPN";
                var psi = new ProcessStartInfo(tapctl, "create --hwid " + AdapterHwids[i] + " --name \"" + AdapterNames[i] + "\"");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                Process p = Process.Start(psi);
                try
                {
                    // Drained in the background, so a tool that fills either pipe cannot stall
                    // before the timed wait below.
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // Each tapctl run is capped at 90 s. With both adapters missing this comes to
                    // 180 s, which is why the client waits 200 s for "adapters".
                    if (!p.WaitForExit(90000)) { try { p.Kill(); } catch { } }
                }
                finally { if (p != null) p.Dispose(); }
                // Success is judged by the adapter appearing, not by tapctl's exit code, so a
                // killed run that still created the adapter counts as success.
                if (!AdapterExists(AdapterNames[i])) return "error could not create the " + AdapterHwids[i] + " adapter";
                created.Add(AdapterHwids[i]);
            }
            return created.Count == 0 ? "ok adapters present" : "ok adapters created " + string.Join(",", created.ToArray());
        }

        static string Reconcile(State s)
        {
            using (FilterSet fs = new FilterSet())
            {
                if (!s.Enabled)
                {
                    int n = fs.Remove(true);
                    return "removed " + n + " filters";
                }
                List<ulong> luids = TunnelLuids();
                // With no server set, 0 is passed as the protocol instead of mapping a null Proto.
                int added = fs.Apply(s.Server, s.Port, s.Server == null ? 0 : ProtoNumber(s.Proto), luids);
                return "applied " + added + " filters (tunnel adapters: " + luids.Count + ")";
            }
        }

        // ---- lifecycle ---------------------------------------------------------

        protected override void OnStart(string[] args)
        {
            // State is loaded and reconciled before the pipe thread starts, so no command can ever
            // see a null state.
            lock (Gate)
            {
                // A failure here is only logged, and startup continues so the filters are still
                // reconciled.
                try { State.EnsureDir(); }
                catch (Exception ex) { Log("start: data folder: " + ex.Message); }
                state = State.Load();
                try { Log("start: state " + state + "; " + Reconcile(state)); }
                catch (Exception ex) { Log("start: reconcile failed: " + ex.Message); }
                // A rule is cleared at start only when no tunnel is Up, so a service restart under
                // a live tunnel keeps its DNS rule.
                try { if (!TunnelUp()) ClearDnsRule("start"); }
                catch (Exception ex) { Log("start: dns check failed: " + ex.Message); }
            }
            pipeThread = new Thread(PipeLoop);
            pipeThread.IsBackground = true;
            pipeThread.Start();
            new Thread(DnsWatch) { IsBackground = true }.Start();
        }

        protected override void OnStop()
        {
            // A deliberate stop removes the block and the DNS rule.
            stop.Set();
            // stop is set first so the pipe and DNS threads wind down. The gate then keeps the
            // removal from interleaving with a command in progress.
            lock (Gate)
            {
                try { using (FilterSet fs = new FilterSet()) Log("stop: removed " + fs.Remove(true) + " filters"); }
                catch (Exception ex) { Log("stop: remove failed: " + ex.Message); }
                ClearDnsRule("stop");
            }
        }

        protected override void OnShutdown()
        {
            // Machine shutdown: the filters are kept, since removing the block now could
            // expose plaintext. Only the DNS rule is cleared.
            stop.Set();
            Log("shutdown: filters kept (state " + state + ")");
            bool taken = false;
            // Monitor.Exit runs only when Enter actually took the gate.
            try { Monitor.Enter(Gate, ref taken); ClearDnsRule("shutdown"); }
            finally { if (taken) Monitor.Exit(Gate); }
        }

        // SYSTEM gets full control, interactive users read/write, network logons are denied;
        // nobody else is granted access.
        static PipeSecurity PipeAcl()
        {
            PipeSecurity acl = new PipeSecurity();
            acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            // Deny entries are placed ahead of allow entries, so a token that carries the network
            // SID gets no access even if it also carries the interactive SID.
            acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
            return acl;
        }

        // Creates a byte-mode pipe instance with an explicit ACL that rejects remote clients.
        // The first instance claims the name with FILE_FLAG_FIRST_PIPE_INSTANCE, so the call
        // fails if another process created the pipe first.
        static NamedPipeServerStream CreatePipeInstance(bool first)
        {
            byte[] sd = PipeAcl().GetSecurityDescriptorBinaryForm();
            // The descriptor is pinned because CreateNamedPipeW reads it through the raw pointer.
            // It is freed once the call returns.
            GCHandle gc = GCHandle.Alloc(sd, GCHandleType.Pinned);
            try
            {
                var sa = new Native.SECURITY_ATTRIBUTES();
                sa.nLength = Marshal.SizeOf(typeof(Native.SECURITY_ATTRIBUTES));
                sa.lpSecurityDescriptor = gc.AddrOfPinnedObject();
                sa.bInheritHandle = 0;
                uint access = (uint)(Native.PIPE_ACCESS_DUPLEX | Native.FILE_FLAG_OVERLAPPED | (first ? Native.FILE_FLAG_FIRST_PIPE_INSTANCE : 0));
                // Byte type and byte read mode are both zero, so this leaves only the
                // remote-client rejection set.
                uint mode = Native.PIPE_REJECT_REMOTE_CLIENTS;
                var handle = Native.CreateNamedPipeW("\\\\.\\pipe\\" + PipeName, access, mode,
                    MaxPipeInstances, 512, 512, 0, ref sa);
                if (handle.IsInvalid)
                {
                    // The error code is read before Dispose, which could otherwise overwrite it.
                    int err = Marshal.GetLastWin32Error();
                    handle.Dispose();
                    throw new Win32Exception(err);
                }
                // isAsync must be true to match FILE_FLAG_OVERLAPPED on the handle.
                return new NamedPipeServerStream(PipeDirection.InOut, true, false, handle);
            }
            finally { gc.Free(); }
        }

        void LogPipe(string msg)
        {
            if (msg == lastPipeError) return;
            lastPipeError = msg;
            Log("pipe: " + msg);
        }

        void PipeLoop()
        {
            NamedPipeServerStream pending = null;
            bool first = true;
            while (!stop.WaitOne(0))
            {
                NamedPipeServerStream conn = null;
                try
                {
                    if (pending == null) { pending = CreatePipeInstance(first); first = false; lastPipeError = null; }
                    IAsyncResult ar = pending.BeginWaitForConnection(null, null);
                    // Index 1 is the stop event.
                    if (WaitHandle.WaitAny(new WaitHandle[] { ar.AsyncWaitHandle, stop }) == 1) break; // stop
                    pending.EndWaitForConnection(ar);
                    conn = pending;
                    pending = null;
                    // The next instance is created before serving, so a client that arrives during
                    // Serve finds a listener. Serve runs on this thread, so commands are handled
                    // one at a time.
                    try { pending = CreatePipeInstance(false); }
                    catch (Exception ex2) { LogPipe("next instance: " + ex2.Message); }
                    Serve(conn);
                }
                catch (Exception ex)
                {
                    LogPipe(ex.Message);
                    // The instance is disposed only if the failure came before it was handed to
                    // conn.
                    if (pending != null && conn == null) { try { pending.Dispose(); } catch { } pending = null; }
                    Thread.Sleep(500);
                }
                finally
                {
                    if (conn != null)
                    {
                        // A new instance is created before conn is disposed, so the pipe name is
                        // never released between connections.
                        if (pending == null) { try { pending = CreatePipeInstance(false); } catch { } }
                        try { conn.Dispose(); } catch { }
                    }
                    // With no instance held the name may be free, so the next create claims it
                    // with FILE_FLAG_FIRST_PIPE_INSTANCE. That create fails if another process
                    // took the name.
                    if (pending == null) first = true;
                }
            }
            if (pending != null) pending.Dispose();
        }

        /// <summary>
        /// One line per connection: read a command, apply it under the gate, answer.
        /// The read is bounded in length and time, so a client that connects and never
        /// sends a complete line cannot pin the loop.
        /// </summary>
        void Serve(NamedPipeServerStream s)
        {
            // Bounded read so a squatting client cannot pin the loop or grow memory.
            string line = ReadLine(s, 200, 5);
            // line is null on a timeout, EOF, oversize or non-printable input; all of these get
            // the same reply.
            string reply = line == null ? "error bad request" : Handle(line);
            byte[] data = Encoding.ASCII.GetBytes(reply + "\n");
            s.Write(data, 0, data.Length);
            s.Flush();
            // Without the drain, disposing the connection could discard a reply the client has not
            // read yet.
            s.WaitForPipeDrain(); // drain before the server-initiated disconnect
        }

        /// <summary>Overlapped read bounded by both maxLen and a deadline. Null on EOF-before-eol, overflow or timeout.</summary>
        static string ReadLine(PipeStream s, int maxLen, int seconds)
        {
            // The buffer holds one extra byte, so content of up to maxLen bytes plus '\n' fits.
            // For example, with maxLen 200 the newline can sit at index 200, while 201 bytes with
            // no newline return null.
            byte[] buf = new byte[maxLen + 1];
            int total = 0;
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (total < buf.Length)
            {
                IAsyncResult ar = s.BeginRead(buf, total, buf.Length - total, null, null);
                TimeSpan wait = deadline - DateTime.UtcNow;
                if (wait <= TimeSpan.Zero || !ar.AsyncWaitHandle.WaitOne(wait)) return null; // timed out: squatter
                int n = s.EndRead(ar);
                if (n == 0) break; // EOF only valid with a complete line below
                // Only the newly read bytes are scanned. Anything after the first '\n' is ignored.
                for (int i = total; i < total + n; i++)
                {
                    if (buf[i] != '\n') continue;
                    return Ascii(buf, i);
                }
                total += n;
            }
            return null;
        }

        // Printable ASCII only (a trailing CR is tolerated and trimmed); anything else
        // rejects the line.
        static string Ascii(byte[] buf, int len)
        {
            // A CR passes this check at any position, but TrimEnd strips only trailing ones.
            for (int i = 0; i < len; i++) if ((buf[i] < 32 && buf[i] != '\r') || buf[i] > 126) return null;
            return Encoding.ASCII.GetString(buf, 0, len).TrimEnd('\r');
        }

        string Handle(string line)
        {
            // Tokens are split on single spaces, so doubled spaces add empty tokens and the
            // command is rejected by its argument count.
            string[] a = line.Split(' ');
            lock (Gate)
            {
                try
                {
                    if (a.Length == 1 && a[0] == "status")
                    {
                        return "ok " + (state.Enabled ? "on" : "off");
                    }

                    if (a.Length == 1 && a[0] == "disable")
                    {
                        State ns = new State();
                        // Reconcile runs before state is replaced. If it throws, both the
                        // in-memory state and the saved file stay as they were.
                        string r = Reconcile(ns);
                        state = ns;
                        state.Save();
                        Log("disable: " + r);
                        return "ok off";
                    }

                    if (a.Length == 4 && a[0] == "enable")
                    {
                        IPAddress ip;
                        int port;
                        string proto;
                        // Arguments are validated again here, independent of any client-side
                        // check.
                        if (!Validate.Server(a[1], a[2], a[3], out ip, out port, out proto))
                            return "error invalid arguments";
                        State ns = new State();
                        ns.Enabled = true; ns.Server = ip; ns.Port = port; ns.Proto = proto;
                        // Apply first and persist second: a crash in between must not persist a
                        // state that does not match what is enforced.
                        string r = Reconcile(ns);
                        state = ns;
                        state.Save();
                        Log("enable " + ns + ": " + r);
                        return "ok on " + ip + " " + port + " " + proto;
                    }

                    // This accepts between one and four resolver addresses.
                    if (a.Length >= 2 && a.Length <= 5 && a[0] == "dns")
                    {
                        // NRPT rule: matched answers come from the tunnel's DNS
                        // servers. Gated on a tunnel adapter being Up right now, so
                        // the rule cannot be left pointing at an unreachable resolver.
                        var servers = new List<IPAddress>();
                        for (int i = 1; i < a.Length; i++)
                        {
                            IPAddress ip;
                            if (!Validate.DnsServer(a[i], out ip)) return "error invalid arguments";
                            servers.Add(ip);
                        }
                        if (!TunnelUp()) return "error no SolsaRo tunnel is up";
                        Nrpt.Set(servers);
                        Log("dns: rule set (" + servers.Count + " servers)");
                        return "ok dns " + servers.Count;
                    }

                    if (a.Length == 1 && a[0] == "dns-off")
                    {
                        bool removed = Nrpt.Clear();
                        Log("dns-off: " + (removed ? "rule removed" : "no rule"));
                        return "ok dns off";
                    }

                    if (a.Length == 1 && a[0] == "adapters")
                    {
                        string r = EnsureAdapters();
                        // Only a change or a failure is logged, so routine checks leave no trace.
                        if (r != "ok adapters present") Log("adapters: " + r);
                        return r;
                    }
                    return "error unknown command";
                }
                catch (Exception ex)
                {
                    Log("command failed: " + ex.Message);
                    // Non-printable characters are replaced because the client's ReadLine rejects
                    // them, which would otherwise show up as "did not answer".
                    return "error " + Regex.Replace(ex.Message, @"[^\x20-\x7e]", "?");
                }
            }
        }

        static bool IsElevatedAdmin()
        {
            var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Emergency removal when the service will not start and `sc stop` does not work.
        /// Run from an administrator shell.
        /// </summary>
        static int Recover()
        {
            if (!IsElevatedAdmin())
            {
                Console.Error.WriteLine("SolsaRo kill switch recovery must run from an administrator Command Prompt or PowerShell.");
                // Exit code 5 means not elevated. 0 means the filters were removed, and 1 means
                // removal failed.
                return 5;
            }
            try
            {
                int n;
                using (FilterSet fs = new FilterSet()) n = fs.Remove(true);
                // A default (disabled) state is saved so the next service start does not reapply
                // the block.
                new State().Save();
                Log("recover: removed " + n + " filters");
                Console.WriteLine("SolsaRo kill switch: removed " + n + " filters; switch is off.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("SolsaRo kill switch recovery failed: " + ex.Message);
                return 1;
            }
        }

        static string Printable(string s) { return Regex.Replace(s ?? "", @"[^\x20-\x7e]", "?"); }

        /// <summary>
        /// Connects to a pipe only after proving (a) the expected service is running AND
        /// (b) the pipe is being served by the process the SCM says is that service.
        /// Otherwise prints an error, sets exitCode and returns null.
        /// </summary>
        static NamedPipeClientStream ConnectVerified(string pipeName, string serviceName, string what, out int exitCode)
        {
            exitCode = 0;
            uint owner = Native.ServicePid(serviceName);
            if (owner == 0)
            {
                Console.Out.WriteLine("error " + what + " is not running");
                // The exit codes are 2 when the service is not running, 3 when the pipe is held by
                // another process, and 4 when the pipe is unreachable.
                exitCode = 2; return null;
            }
            // The Identification level lets the server learn who the client is without acting as
            // the client.
            var p = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
            try
            {
                p.Connect(5000);
                uint srv;
                // A pipe with the right name but a different server PID is refused, as is a handle
                // whose PID cannot be read.
                if (!Native.GetNamedPipeServerProcessId(p.SafePipeHandle, out srv) || srv != owner)
                {
                    Console.Out.WriteLine("error the pipe is not served by " + what);
                    exitCode = 3; p.Dispose(); return null;
                }
                return p;
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("error could not reach " + what + ": " + Printable(ex.Message));
                exitCode = 4; p.Dispose(); return null;
            }
        }

        /// <summary>Talks to a running kill-switch service. Args: the args after --client.</summary>
        static int ClientMain(string[] a)
        {
            string line;
            if (a.Length == 1 && (a[0] == "status" || a[0] == "disable")) line = a[0];
            else if (a.Length == 4 && a[0] == "enable")
            {
                IPAddress ip;
                int port;
                string proto;
                if (!Validate.Server(a[1], a[2], a[3], out ip, out port, out proto))
                {
                    Console.Out.WriteLine("error invalid arguments");
                    return 5;
                }
                // The normalized IP is sent rather than the raw argument, so the service sees the
                // canonical form.
                line = "enable " + ip + " " + port + " " + proto;
            }
            else if (a.Length >= 2 && a.Length <= 5 && a[0] == "dns")
            {
                var servers = new List<string>(); servers.Add("dns");
                for (int i = 1; i < a.Length; i++)
                {
                    IPAddress ip;
                    if (!Validate.DnsServer(a[i], out ip)) { Console.Out.WriteLine("error invalid arguments"); return 5; }
                    servers.Add(ip.ToString());
                }
                line = string.Join(" ", servers.ToArray());
            }
            else if (a.Length == 1 && (a[0] == "dns-off" || a[0] == "adapters")) line = a[0];
            else
            {
                Console.Out.WriteLine("error invalid arguments");
                return 5;
            }

            int exitCode;
            using (NamedPipeClientStream p = ConnectVerified(PipeName, Name, "the SolsaRo kill switch service", out exitCode))
            {
                if (p == null) return exitCode;
                try
                {
                    byte[] data = Encoding.ASCII.GetBytes(line + "\n");
                    p.Write(data, 0, data.Length);
                    p.Flush();
                    // 'adapters' may run tapctl for each missing adapter, so it gets a longer
                    // deadline. Every other command is a fast local op.
                    string answer = ReadLine(p, 255, line == "adapters" ? 200 : 15);
                    if (answer == null)
                    {
                        Console.Out.WriteLine("error the kill switch service did not answer");
                        return 4;
                    }
                    Console.Out.WriteLine(answer);
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.Out.WriteLine("error " + Printable(ex.Message));
                    return 4;
                }
            }
        }

        /// <summary>
        /// Proves a running SolsaRo VPN service controls the pipe. This does not trust the
        /// pipe merely because its name matches, and it sends nothing over it.
        /// </summary>
        static int CheckIServiceMain()
        {
            int exitCode;
            using (NamedPipeClientStream p = ConnectVerified(@"openvpnSolsaRo\service", "SolsaRoVPNService", "the SolsaRo VPN service", out exitCode))
            {
                if (p == null) return exitCode;
                Console.Out.WriteLine("ok");
                return 0;
            }
        }

        /// <summary>
        /// Validation helper for the app process (installer tests, diagnostics). Reports with
        /// exit code 0 only when the server, port and protocol are what the service will accept,
        /// and prints the normalized forms the service will re-check under its own authority.
        /// </summary>
        static int ValidateMain(string[] a)
        {
            IPAddress ip;
            int port;
            string proto;
            if (a.Length == 3 && Validate.Server(a[0], a[1], a[2], out ip, out port, out proto))
            {
                Console.Out.WriteLine("ok " + ip + " " + port + " " + proto);
                return 0;
            }
            Console.Out.WriteLine("error invalid arguments");
            return 1;
        }

        static string[] Rest(string[] args) { var r = new string[args.Length - 1]; Array.Copy(args, 1, r, 0, r.Length); return r; }

        static int Main(string[] args)
        {
            // Each mode demands its exact argument shape. Any other arguments print usage, and an
            // empty argument list runs the service.
            if (args.Length == 1 && args[0] == "--recover") return Recover();
            if (args.Length >= 1 && args[0] == "--client") return ClientMain(Rest(args));
            if (args.Length == 1 && args[0] == "--check-iservice") return CheckIServiceMain();
            if (args.Length >= 1 && args[0] == "--validate") return ValidateMain(Rest(args));
            if (args.Length != 0)
            {
                Console.Error.WriteLine("Usage: NorvoTec.exe --recover   (run as administrator to remove a stuck block)");
                return 2;
            }
            ServiceBase.Run(new KillSwitchService());
            return 0;
        }
    }
}
