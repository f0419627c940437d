using System;
using System.Runtime.InteropServices;

namespace SolsaRo.KillSwitch;

/// <summary>
/// The Windows Filtering Platform calls that FilterSet makes (fwpuclnt.dll), and the iphlpapi.dll
/// call that finds a tunnel adapter by its alias. Values and layouts must match the Win32
/// definitions exactly; a pointer in a union is an IntPtr so the layout holds for 32 and 64 bits.
/// </summary>
internal static class Wfp
{
    public const uint RPC_C_AUTHN_WINNT = 10;
    public const uint FWP_E_PROVIDER_NOT_FOUND = 0x80320005;
    public const uint FWP_E_SUBLAYER_NOT_FOUND = 0x80320007;

    /// <summary>
    /// Persistent objects outlive the engine session and a reboot, as the kill switch must.
    /// </summary>
    public const uint FWPM_PROVIDER_FLAG_PERSISTENT = 0x00000001;
    public const uint FWPM_SUBLAYER_FLAG_PERSISTENT = 0x00000001;
    public const uint FWPM_FILTER_FLAG_PERSISTENT = 0x00000001;

    public const uint FWP_ACTION_BLOCK = 0x00001001, FWP_ACTION_PERMIT = 0x00001002;
    public const uint FWP_UINT8 = 1, FWP_UINT16 = 2, FWP_UINT32 = 3, FWP_UINT64 = 4, FWP_BYTE_ARRAY16_TYPE = 11;
    public const uint FWP_MATCH_EQUAL = 0, FWP_MATCH_FLAGS_ALL_SET = 6;
    public const uint FWP_CONDITION_FLAG_IS_LOOPBACK = 0x00000001;
    /// <summary>
    /// With no template conditions every filter overlaps, so only the provider and layer select.
    /// </summary>
    public const uint FWP_FILTER_ENUM_OVERLAPPING = 1;

    public static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V4 = new Guid("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    public static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V6 = new Guid("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
    public static readonly Guid FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4 = new Guid("e1cd9fe7-f4b5-4273-96c0-592e487b8650");
    public static readonly Guid FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6 = new Guid("a3b42c97-9f04-4672-b87e-cee9c483257f");
    public static readonly Guid FWPM_CONDITION_FLAGS = new Guid("632ce23b-5167-435c-86d7-e903684aa80c");
    public static readonly Guid FWPM_CONDITION_IP_LOCAL_INTERFACE = new Guid("4cd62a49-59c3-4969-b7f3-bda5d32890a4");
    public static readonly Guid FWPM_CONDITION_IP_REMOTE_ADDRESS = new Guid("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
    public static readonly Guid FWPM_CONDITION_IP_REMOTE_PORT = new Guid("c35a604d-d22b-4e1a-91b4-68f674ee674b");
    public static readonly Guid FWPM_CONDITION_IP_PROTOCOL = new Guid("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");

    /// <summary>
    /// FWP_VALUE0 and FWP_CONDITION_VALUE0: a type and a pointer-sized union. A UINT8, UINT16 or
    /// UINT32 sits in the low bytes of value; a UINT64 or a byte array is a pointer to it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FWP_VALUE0
    {
        public uint type;
        public IntPtr value;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_FILTER_CONDITION0
    {
        public Guid fieldKey;
        public uint matchType;
        public FWP_VALUE0 conditionValue;
    }

    /// <summary>
    /// A struct of its own: its pointer aligns it to 8 bytes wherever it is embedded.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FWP_BYTE_BLOB
    {
        public uint size;
        public IntPtr data;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FWPM_PROVIDER0
    {
        public Guid providerKey;
        public string name;
        public string description;
        public uint flags;
        public FWP_BYTE_BLOB providerData;
        public string serviceName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FWPM_SUBLAYER0
    {
        public Guid subLayerKey;
        public string name;
        public string description;
        public uint flags;
        public IntPtr providerKey;
        public FWP_BYTE_BLOB providerData;
        public ushort weight;
    }

    /// <summary>
    /// The action's GUID is 4-aligned, but the union after it holds a UINT64, so it is declared as
    /// two UINT64s to land on its 8-byte boundary.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FWPM_FILTER0
    {
        public Guid filterKey;
        public string name;
        public string description;
        public uint flags;
        public IntPtr providerKey;
        public FWP_BYTE_BLOB providerData;
        public Guid layerKey;
        public Guid subLayerKey;
        public FWP_VALUE0 weight;
        public uint numFilterConditions;
        public IntPtr filterCondition;
        public uint actionType;
        public Guid actionKey;
        public ulong providerContextLow;
        public ulong providerContextHigh;
        public IntPtr reserved;
        public ulong filterId;
        public FWP_VALUE0 effectiveWeight;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_FILTER_ENUM_TEMPLATE0
    {
        public IntPtr providerKey;
        public Guid layerKey;
        public uint enumType;
        public uint flags;
        public IntPtr providerContextTemplate;
        public uint numFilterConditions;
        public IntPtr filterCondition;
        public uint actionMask;
        public IntPtr calloutKey;
    }

    /// <summary>
    /// A null session opens a non-dynamic session, so what it adds stays after the handle closes.
    /// </summary>
    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
    public static extern uint FwpmEngineOpen0(string serverName, uint authnService, IntPtr authIdentity,
        IntPtr session, out IntPtr engine);

    [DllImport("fwpuclnt.dll")]
    public static extern uint FwpmEngineClose0(IntPtr engine);

    [DllImport("fwpuclnt.dll")]
    public static extern uint FwpmTransactionBegin0(IntPtr engine, uint flags);

    [DllImport("fwpuclnt.dll")]
    public static extern uint FwpmTransactionCommit0(IntPtr engine);

    [DllImport("fwpuclnt.dll")]
    public static extern uint FwpmTransactionAbort0(IntPtr engine);

    [DllImport("fwpuclnt.dll")]
    public static extern uint FwpmProviderAdd0(IntPtr engine, ref FWPM_PROVIDER0 provider, IntPtr sd);

    /// <summary>
    /// The object it returns is freed with FwpmFreeMemory0.
    /// </summary>
    [DllImport("fwpuclnt.dll")]
    public static extern uint FwpmProviderGetByKey0(IntPtr engine, ref Guid key, out IntPtr provider);

    [DllImport("fwpuclnt.dll")]
    public static extern uint FwpmProviderDeleteByKey0(IntPtr engine, ref Guid key);

    [DllImport("fwpuclnt.dll")]
    public static extern uint FwpmSubLayerAdd0(IntPtr engine, ref FWPM_SUBLAYER0 subLayer, IntPtr sd);

    [DllImport("fwpuclnt.dll")]
    public static extern uint FwpmSubLayerGetByKey0(IntPtr engine, ref Guid key, out IntPtr subLayer);

    [DllImport("fwpuclnt.dll")]
    public static extern uint FwpmSubLayerDeleteByKey0(IntPtr engine, ref Guid key);

    [DllImport("fwpuclnt.dll")]
    public static extern uint FwpmFilterAdd0(IntPtr engine, ref FWPM_FILTER0 filter, IntPtr sd, out ulong id);

    [DllImport("fwpuclnt.dll")]
    public static extern uint FwpmFilterDeleteById0(IntPtr engine, ulong id);

    [DllImport("fwpuclnt.dll")]
    public static extern uint FwpmFilterCreateEnumHandle0(IntPtr engine, ref FWPM_FILTER_ENUM_TEMPLATE0 template,
        out IntPtr enumHandle);

    /// <summary>
    /// Returns an array of FWPM_FILTER0 pointers, freed with FwpmFreeMemory0.
    /// </summary>
    [DllImport("fwpuclnt.dll")]
    public static extern uint FwpmFilterEnum0(IntPtr engine, IntPtr enumHandle, uint numEntriesRequested,
        out IntPtr entries, out uint numEntriesReturned);

    [DllImport("fwpuclnt.dll")]
    public static extern uint FwpmFilterDestroyEnumHandle0(IntPtr engine, IntPtr enumHandle);

    [DllImport("fwpuclnt.dll")]
    public static extern void FwpmFreeMemory0(ref IntPtr p);

    /// <summary>
    /// 0 when an adapter with that alias exists; its NET_LUID is a UINT64.
    /// </summary>
    [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode)]
    public static extern uint ConvertInterfaceAliasToLuid(string alias, out ulong luid);
}
