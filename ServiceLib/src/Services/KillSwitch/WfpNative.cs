using System.Runtime.InteropServices;

namespace ServiceLib.Services.KillSwitch;

/// <summary>
/// The Windows Filtering Platform calls the kill switch uses (fwpuclnt.dll, iphlpapi.dll), as the
/// Windows SDK declares them (fwpmu.h, fwptypes.h, netioapi.h).
/// </summary>
internal static class WfpNative
{
    private const string Fwpu = "fwpuclnt.dll";
    private const string IpHlp = "iphlpapi.dll";

    public const uint FWP_E_FILTER_NOT_FOUND = 0x80320003;
    public const uint FWP_E_PROVIDER_NOT_FOUND = 0x80320005;
    public const uint FWP_E_SUBLAYER_NOT_FOUND = 0x80320007;
    public const uint FWP_E_ALREADY_EXISTS = 0x80320009;

    /// <summary>FWP_ACTION_FLAG_TERMINATING | 0x1 / 0x2.</summary>
    public const uint FWP_ACTION_BLOCK = 0x00001001;
    public const uint FWP_ACTION_PERMIT = 0x00001002;

    /// <summary>Same value as FWPM_SUBLAYER_FLAG_PERSISTENT and FWPM_FILTER_FLAG_PERSISTENT.</summary>
    public const uint FWPM_PROVIDER_FLAG_PERSISTENT = 0x00000001;

    public const byte IPPROTO_UDP = 17;

    public static void Check(string op, uint result)
    {
        if (result != 0)
        {
            throw new WfpException(op, result);
        }
    }

    [DllImport(Fwpu, CharSet = CharSet.Unicode)]
    public static extern uint FwpmEngineOpen0(string serverName, uint authnService, IntPtr authIdentity, in FWPM_SESSION0 session, out IntPtr engineHandle);

    [DllImport(Fwpu)]
    public static extern uint FwpmEngineClose0(IntPtr engineHandle);

    [DllImport(Fwpu)]
    public static extern uint FwpmTransactionBegin0(IntPtr engineHandle, uint flags);

    [DllImport(Fwpu)]
    public static extern uint FwpmTransactionCommit0(IntPtr engineHandle);

    [DllImport(Fwpu)]
    public static extern uint FwpmTransactionAbort0(IntPtr engineHandle);

    [DllImport(Fwpu)]
    public static extern uint FwpmProviderAdd0(IntPtr engineHandle, in FWPM_PROVIDER0 provider, IntPtr sd);

    [DllImport(Fwpu)]
    public static extern uint FwpmProviderDeleteByKey0(IntPtr engineHandle, in Guid key);

    [DllImport(Fwpu)]
    public static extern uint FwpmSubLayerAdd0(IntPtr engineHandle, in FWPM_SUBLAYER0 subLayer, IntPtr sd);

    [DllImport(Fwpu)]
    public static extern uint FwpmSubLayerDeleteByKey0(IntPtr engineHandle, in Guid key);

    [DllImport(Fwpu)]
    public static extern uint FwpmFilterAdd0(IntPtr engineHandle, in FWPM_FILTER0 filter, IntPtr sd, out ulong id);

    [DllImport(Fwpu)]
    public static extern uint FwpmFilterDeleteByKey0(IntPtr engineHandle, in Guid key);

    [DllImport(Fwpu)]
    public static extern uint FwpmFilterDeleteById0(IntPtr engineHandle, ulong id);

    [DllImport(Fwpu)]
    public static extern uint FwpmFilterCreateEnumHandle0(IntPtr engineHandle, in FWPM_FILTER_ENUM_TEMPLATE0 enumTemplate, out IntPtr enumHandle);

    [DllImport(Fwpu)]
    public static extern uint FwpmFilterEnum0(IntPtr engineHandle, IntPtr enumHandle, uint numEntriesRequested, out IntPtr entries, out uint numEntriesReturned);

    [DllImport(Fwpu)]
    public static extern uint FwpmFilterDestroyEnumHandle0(IntPtr engineHandle, IntPtr enumHandle);

    [DllImport(Fwpu)]
    public static extern void FwpmFreeMemory0(ref IntPtr p);

    [DllImport(IpHlp, CharSet = CharSet.Unicode)]
    public static extern uint ConvertInterfaceAliasToLuid(string interfaceAlias, out ulong interfaceLuid);

    [DllImport(IpHlp)]
    public static extern uint ConvertInterfaceIndexToLuid(uint interfaceIndex, out ulong interfaceLuid);
}

/// <summary>A failed WFP call: the function's name and its result code.</summary>
public sealed class WfpException(string op, uint code)
    : Exception($"{op} failed: 0x{code:X8}")
{
    public uint Code { get; } = code;
}

internal enum FWP_DATA_TYPE
{
    FWP_UINT8 = 1,
    FWP_UINT16 = 2,
    FWP_UINT64 = 4,
    FWP_V4_ADDR_MASK = 0x100,
    FWP_V6_ADDR_MASK = 0x101,
}

internal enum FWP_MATCH_TYPE
{
    FWP_MATCH_EQUAL = 0,
}

internal enum FWP_FILTER_ENUM_TYPE
{
    FWP_FILTER_ENUM_FULLY_CONTAINED = 0,
    FWP_FILTER_ENUM_OVERLAPPING = 1,
}

[StructLayout(LayoutKind.Sequential)]
internal struct FWPM_DISPLAY_DATA0
{
    public IntPtr name;
    public IntPtr description;
}

[StructLayout(LayoutKind.Sequential)]
internal struct FWP_BYTE_BLOB
{
    public uint size;
    public IntPtr data;
}

[StructLayout(LayoutKind.Sequential)]
internal struct FWPM_SESSION0
{
    public Guid sessionKey;
    public FWPM_DISPLAY_DATA0 displayData;
    public uint flags;
    public uint txnWaitTimeoutInMSec;
    public uint processId;
    public IntPtr sid;
    public IntPtr username;
    public int kernelMode;
}

[StructLayout(LayoutKind.Sequential)]
internal struct FWPM_PROVIDER0
{
    public Guid providerKey;
    public FWPM_DISPLAY_DATA0 displayData;
    public uint flags;
    public FWP_BYTE_BLOB providerData;
    public IntPtr serviceName;
}

[StructLayout(LayoutKind.Sequential)]
internal struct FWPM_SUBLAYER0
{
    public Guid subLayerKey;
    public FWPM_DISPLAY_DATA0 displayData;
    public uint flags;
    public IntPtr providerKey;
    public FWP_BYTE_BLOB providerData;
    public ushort weight;
}

/// <summary>FWP_VALUE0: the union is pointer-sized (8- and 16-bit values inline, the rest by pointer).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FWP_VALUE0
{
    public FWP_DATA_TYPE type;
    public IntPtr value;
}

[StructLayout(LayoutKind.Sequential)]
internal struct FWP_CONDITION_VALUE0
{
    public FWP_DATA_TYPE type;
    public IntPtr value;
}

[StructLayout(LayoutKind.Sequential)]
internal struct FWPM_FILTER_CONDITION0
{
    public Guid fieldKey;
    public FWP_MATCH_TYPE matchType;
    public FWP_CONDITION_VALUE0 conditionValue;
}

[StructLayout(LayoutKind.Sequential)]
internal struct FWPM_ACTION0
{
    public uint type;
    public Guid filterType;
}

/// <summary>The union { UINT64 rawContext; GUID providerContextKey; } of FWPM_FILTER0, 8-aligned.</summary>
[StructLayout(LayoutKind.Explicit, Size = 16)]
internal struct FWPM_FILTER0_CONTEXT
{
    [FieldOffset(0)] public ulong rawContext;
    [FieldOffset(0)] public Guid providerContextKey;
}

[StructLayout(LayoutKind.Sequential)]
internal struct FWPM_FILTER0
{
    public Guid filterKey;
    public FWPM_DISPLAY_DATA0 displayData;
    public uint flags;
    public IntPtr providerKey;
    public FWP_BYTE_BLOB providerData;
    public Guid layerKey;
    public Guid subLayerKey;
    public FWP_VALUE0 weight;
    public uint numFilterConditions;
    public IntPtr filterCondition;
    public FWPM_ACTION0 action;
    public FWPM_FILTER0_CONTEXT context;
    public IntPtr reserved;
    public ulong filterId;
    public FWP_VALUE0 effectiveWeight;
}

[StructLayout(LayoutKind.Sequential)]
internal struct FWPM_FILTER_ENUM_TEMPLATE0
{
    public IntPtr providerKey;
    public Guid layerKey;
    public FWP_FILTER_ENUM_TYPE enumType;
    public uint flags;
    public IntPtr providerContextTemplate;
    public uint numFilterConditions;
    public IntPtr filterCondition;
    public uint actionMask;
    public IntPtr calloutKey;
}

[StructLayout(LayoutKind.Sequential)]
internal struct FWP_V4_ADDR_AND_MASK
{
    public uint addr;
    public uint mask;
}

[StructLayout(LayoutKind.Sequential)]
internal struct FWP_V6_ADDR_AND_MASK
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public byte[] addr;
    public byte prefixLength;
}
