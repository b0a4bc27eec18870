/*
 * Interop structs laid out for marshalling native cash unit and denomination lists, dispense
 * requests and capability records.
 */
using System.Runtime.InteropServices;
using BNRNativeWrapper;

#pragma warning disable 0169
#pragma warning disable 0649

/// <summary>
/// Pack = 2 and a fixed Size of 628 bytes pin the native layout; Items marshals inline, so the
/// managed array must hold exactly 10 elements.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2, Size = 628)]
internal struct PhysicalCashUnitList
{
    public uint MaxSize;
    public uint Size;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10, ArraySubType = UnmanagedType.Struct)]
    public XfsPhysicalCashUnit[] Items;
}

/// <summary>
/// Without a StructLayout attribute this uses default sequential packing, and Items must hold
/// exactly 61 elements to marshal.
/// </summary>
internal struct XfsDenominationList
{
    public uint MaxSize;
    public uint Size;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 61, ArraySubType = UnmanagedType.Struct)]
    public XfsDenominationInfo[] Items;
}

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct XfsDispenseRequest
{
    public uint MixNumber;
    public XfsDenomination Denomination;
    public XfsCurrency Currency;
}

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct XfsEuroArt6Capability
{
    private uint category2;
    private uint category3;
    private uint unfit;
}

internal struct XfsCdrPositionCapabilities
{
    private BNRNativeWrapper.XfsCdrPosition position;
    private uint shutterStatusSupported;    // TRUE or FALSE
    private uint shutterCmd;
    private uint contentStatusSupported;    // TRUE or FALSE
    private uint maxItems;
    private uint input;
    private uint output;
    private uint rollback;
    private uint refusal;
}
