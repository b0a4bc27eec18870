using System;
using System.Runtime.InteropServices;
using BNRNativeWrapper;
using BNRNativeWrapper.Module;
#pragma warning disable 1591

/// <summary>
/// Amount and notes of a cash order or dispense request: 172 bytes, at most 20 items.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
public struct XfsDenomination
{
    public int Amount;
    public uint Size;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20, ArraySubType = UnmanagedType.Struct)]
    public XfsDenominationItem[] Items;
    public int Cashbox;
}

[StructLayout(LayoutKind.Sequential, Pack = 2)]
struct PositionStatusList
{
    public uint MaxSize;
    public uint Size;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2, ArraySubType = UnmanagedType.Struct)]
    public PositionStatus[] Items;
}

/// <summary>
/// The system status followed by one 32-byte overview per module: 540 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
struct SystemStatusOverviewStruct
{
    public SystemStatus systemStatus;
    public uint maxSize;
    public uint size;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.Struct)]
    public ModuleStatusOverview[] items;
}

/// <summary>
/// Notes accepted per denomination; maxSize gives the capacity the caller offers.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
public struct BillHistoryList
{
    public uint maxSize;
    public uint size;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 61)]
    public uint[] counts;
}

[StructLayout(LayoutKind.Sequential, Pack = 2)]
public struct BillAcceptanceHistory
{
    public BillHistoryList inletAcceptanceHistory;
    public BillHistoryList loaderAcceptanceHistory;
    public BillHistoryList recycleAcceptanceHistory;
}

[StructLayout(LayoutKind.Sequential, Pack = 2)]
public struct BillDispenseHistory
{
    public uint maxSize;
    public uint size;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 61)]
    public uint[] counts;
}
