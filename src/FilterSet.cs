using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace SolsaRo.KillSwitch;

/// <summary>
/// The kill switch's WFP objects: our provider, our sublayer and the filters in it. All of them are
/// persistent, because every caller closes the session right after a change, the filters must
/// hold over a machine shutdown, and --recover removes them from another process. They are found
/// again by the fixed provider and sublayer keys.
/// </summary>
internal sealed class FilterSet : IDisposable
{
    private static readonly Guid ProviderKey = new Guid("77eb1f68-5f73-4187-ac58-92549a7a5749");
    private static readonly Guid SubLayerKey = new Guid("a5d71087-1c10-4216-ab13-9c3f49a2babe");
    private static readonly Guid[] Layers =
    {
        Wfp.FWPM_LAYER_ALE_AUTH_CONNECT_V4, Wfp.FWPM_LAYER_ALE_AUTH_CONNECT_V6,
        Wfp.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4, Wfp.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6,
    };
    private const string DisplayName = "SolsaRo VPN kill switch";
    /// <summary>
    /// Within our sublayer the permits outweigh the block-all filter.
    /// </summary>
    private const int BlockWeight = 0, PermitWeight = 15;
    /// <summary>
    /// The highest sublayer weight: ours is arbitrated first, so no other sublayer's hard permit
    /// can take away the right to block before our filters are seen.
    /// </summary>
    private const ushort SubLayerWeight = 0xFFFF;
    private const uint EnumBatch = 64;

    private IntPtr engine;
    /// <summary>
    /// Our provider key in unmanaged memory, for the structures that point to it.
    /// </summary>
    private readonly IntPtr providerKey;
    /// <summary>
    /// The unmanaged conditions and values of one Apply, freed when it ends.
    /// </summary>
    private readonly List<IntPtr> memory = new List<IntPtr>();

    public FilterSet()
    {
        Check(Wfp.FwpmEngineOpen0(null, Wfp.RPC_C_AUTHN_WINNT, IntPtr.Zero, IntPtr.Zero, out engine));
        providerKey = Marshal.AllocHGlobal(16);
        Marshal.StructureToPtr(ProviderKey, providerKey, false);
    }

    public void Dispose()
    {
        if (engine == IntPtr.Zero) return;
        Wfp.FwpmEngineClose0(engine);
        engine = IntPtr.Zero;
        Marshal.FreeHGlobal(providerKey);
    }

    /// <summary>
    /// Replaces our filters, in one transaction, with a block of everything on the four ALE layers
    /// and permits for loopback, the tunnel adapters and, when server is set, the VPN server's
    /// endpoint. Returns how many filters it added; on a failure nothing changes.
    /// </summary>
    public int Apply(IPAddress server, int port, int proto, List<ulong> luids)
    {
        try
        {
            return InTransaction(() =>
            {
                Remove(false);
                AddProviderAndSubLayer();
                int added = 0;
                foreach (Guid layer in Layers)
                {
                    added += AddFilter(layer, Wfp.FWP_ACTION_BLOCK, BlockWeight);
                    added += AddFilter(layer, Wfp.FWP_ACTION_PERMIT, PermitWeight, Condition(Wfp.FWPM_CONDITION_FLAGS,
                        Wfp.FWP_MATCH_FLAGS_ALL_SET, Wfp.FWP_UINT32, (IntPtr)Wfp.FWP_CONDITION_FLAG_IS_LOOPBACK));
                    foreach (ulong luid in luids)
                        added += AddFilter(layer, Wfp.FWP_ACTION_PERMIT, PermitWeight, Condition(Wfp.FWPM_CONDITION_IP_LOCAL_INTERFACE,
                            Wfp.FWP_MATCH_EQUAL, Wfp.FWP_UINT64, Copy(BitConverter.GetBytes(luid))));
                }
                if (server != null)
                {
                    bool v4 = server.AddressFamily == AddressFamily.InterNetwork;
                    byte[] b = server.GetAddressBytes();
                    // WFP takes an IPv4 address as a UINT32 in host order, an IPv6 one as 16 bytes.
                    var address = v4
                        ? Condition(Wfp.FWPM_CONDITION_IP_REMOTE_ADDRESS, Wfp.FWP_MATCH_EQUAL, Wfp.FWP_UINT32,
                            (IntPtr)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]))
                        : Condition(Wfp.FWPM_CONDITION_IP_REMOTE_ADDRESS, Wfp.FWP_MATCH_EQUAL, Wfp.FWP_BYTE_ARRAY16_TYPE, Copy(b));
                    added += AddFilter(v4 ? Wfp.FWPM_LAYER_ALE_AUTH_CONNECT_V4 : Wfp.FWPM_LAYER_ALE_AUTH_CONNECT_V6,
                        Wfp.FWP_ACTION_PERMIT, PermitWeight, address,
                        Condition(Wfp.FWPM_CONDITION_IP_REMOTE_PORT, Wfp.FWP_MATCH_EQUAL, Wfp.FWP_UINT16, (IntPtr)port),
                        Condition(Wfp.FWPM_CONDITION_IP_PROTOCOL, Wfp.FWP_MATCH_EQUAL, Wfp.FWP_UINT8, (IntPtr)proto));
                }
                return added;
            });
        }
        finally
        {
            foreach (IntPtr p in memory) Marshal.FreeHGlobal(p);
            memory.Clear();
        }
    }

    /// <summary>
    /// Deletes every filter of our provider on our layers and returns how many. With all, our
    /// sublayer and provider go too, in a transaction of its own; Apply calls it without, inside
    /// its own transaction.
    /// </summary>
    public int Remove(bool all)
    {
        if (!all) return RemoveFilters();
        return InTransaction(() =>
        {
            int n = RemoveFilters();
            Guid key = SubLayerKey;
            if (SubLayerExists()) Check(Wfp.FwpmSubLayerDeleteByKey0(engine, ref key));
            key = ProviderKey;
            if (ProviderExists()) Check(Wfp.FwpmProviderDeleteByKey0(engine, ref key));
            return n;
        });
    }

    private int RemoveFilters()
    {
        // Without our provider none of our filters exist, and enumerating by it would fail.
        if (!ProviderExists()) return 0;
        var ids = new List<ulong>();
        foreach (Guid layer in Layers)
        {
            var t = new Wfp.FWPM_FILTER_ENUM_TEMPLATE0();
            t.providerKey = providerKey;
            t.layerKey = layer;
            t.enumType = Wfp.FWP_FILTER_ENUM_OVERLAPPING;
            t.actionMask = 0xFFFFFFFF;
            IntPtr h;
            Check(Wfp.FwpmFilterCreateEnumHandle0(engine, ref t, out h));
            try
            {
                uint got;
                do
                {
                    IntPtr entries;
                    Check(Wfp.FwpmFilterEnum0(engine, h, EnumBatch, out entries, out got));
                    for (int i = 0; i < got; i++)
                    {
                        IntPtr f = Marshal.ReadIntPtr(entries, i * IntPtr.Size);
                        ids.Add(((Wfp.FWPM_FILTER0)Marshal.PtrToStructure(f, typeof(Wfp.FWPM_FILTER0))).filterId);
                    }
                    if (entries != IntPtr.Zero) Wfp.FwpmFreeMemory0(ref entries);
                } while (got == EnumBatch);
            }
            finally { Wfp.FwpmFilterDestroyEnumHandle0(engine, h); }
        }
        // Deleted once enumerated, so no enumeration walks a set that is changing under it.
        foreach (ulong id in ids) Check(Wfp.FwpmFilterDeleteById0(engine, id));
        return ids.Count;
    }

    /// <summary>
    /// Checked before adding, since a failed call inside a transaction would abort it.
    /// </summary>
    private void AddProviderAndSubLayer()
    {
        if (!ProviderExists())
        {
            var p = new Wfp.FWPM_PROVIDER0();
            p.providerKey = ProviderKey;
            p.name = DisplayName;
            p.flags = Wfp.FWPM_PROVIDER_FLAG_PERSISTENT;
            Check(Wfp.FwpmProviderAdd0(engine, ref p, IntPtr.Zero));
        }
        if (!SubLayerExists())
        {
            var s = new Wfp.FWPM_SUBLAYER0();
            s.subLayerKey = SubLayerKey;
            s.name = DisplayName;
            s.flags = Wfp.FWPM_SUBLAYER_FLAG_PERSISTENT;
            s.providerKey = providerKey;
            s.weight = SubLayerWeight;
            Check(Wfp.FwpmSubLayerAdd0(engine, ref s, IntPtr.Zero));
        }
    }

    private bool ProviderExists()
    {
        Guid key = ProviderKey;
        IntPtr obj;
        return Found(Wfp.FwpmProviderGetByKey0(engine, ref key, out obj), obj, Wfp.FWP_E_PROVIDER_NOT_FOUND);
    }

    private bool SubLayerExists()
    {
        Guid key = SubLayerKey;
        IntPtr obj;
        return Found(Wfp.FwpmSubLayerGetByKey0(engine, ref key, out obj), obj, Wfp.FWP_E_SUBLAYER_NOT_FOUND);
    }

    /// <summary>True when a GetByKey call found the object; the copy it returned is freed.</summary>
    private static bool Found(uint rc, IntPtr obj, uint notFound)
    {
        if (obj != IntPtr.Zero) Wfp.FwpmFreeMemory0(ref obj);
        if (rc == notFound) return false;
        Check(rc);
        return true;
    }

    private int AddFilter(Guid layer, uint action, int weight, params Wfp.FWPM_FILTER_CONDITION0[] conditions)
    {
        int size = Marshal.SizeOf(typeof(Wfp.FWPM_FILTER_CONDITION0));
        IntPtr conds = conditions.Length == 0 ? IntPtr.Zero : Alloc(size * conditions.Length);
        for (int i = 0; i < conditions.Length; i++) Marshal.StructureToPtr(conditions[i], conds + i * size, false);
        var f = new Wfp.FWPM_FILTER0();
        f.name = DisplayName;
        f.flags = Wfp.FWPM_FILTER_FLAG_PERSISTENT;
        f.providerKey = providerKey;
        f.layerKey = layer;
        f.subLayerKey = SubLayerKey;
        f.weight.type = Wfp.FWP_UINT8;
        f.weight.value = (IntPtr)weight;
        f.numFilterConditions = (uint)conditions.Length;
        f.filterCondition = conds;
        f.actionType = action;
        ulong id;
        Check(Wfp.FwpmFilterAdd0(engine, ref f, IntPtr.Zero, out id));
        return 1;
    }

    private static Wfp.FWPM_FILTER_CONDITION0 Condition(Guid field, uint match, uint type, IntPtr value)
    {
        var c = new Wfp.FWPM_FILTER_CONDITION0();
        c.fieldKey = field;
        c.matchType = match;
        c.conditionValue.type = type;
        c.conditionValue.value = value;
        return c;
    }

    private IntPtr Alloc(int size)
    {
        IntPtr p = Marshal.AllocHGlobal(size);
        memory.Add(p);
        return p;
    }

    private IntPtr Copy(byte[] data)
    {
        IntPtr p = Alloc(data.Length);
        Marshal.Copy(data, 0, p, data.Length);
        return p;
    }

    /// <summary>
    /// One WFP transaction around work: every change it makes is committed, or on any failure none.
    /// </summary>
    private int InTransaction(Func<int> work)
    {
        Check(Wfp.FwpmTransactionBegin0(engine, 0));
        try
        {
            int n = work();
            Check(Wfp.FwpmTransactionCommit0(engine));
            return n;
        }
        catch
        {
            Wfp.FwpmTransactionAbort0(engine);
            throw;
        }
    }

    /// <summary>WFP calls return their error code; callers log the exception's message.</summary>
    private static void Check(uint rc)
    {
        if (rc != 0) throw new Win32Exception((int)rc);
    }
}
