/*
 * Managed mirrors of native device structures, laid out so Marshal.PtrToStructure and interop
 * calls can copy them to and from unmanaged memory byte for byte. Raw fields keep the native
 * integers and fixed-length char arrays. Public properties turn these into enums, bools (nonzero
 * means true) and strings (null-padded arrays). Lists are fixed-capacity inline arrays with a
 * separate count, and structures nest: a cash unit holds a logical unit list, whose entries hold
 * cash types and a pointer to a physical unit. Static fields such as DefaultEncoding are not part
 * of any unmanaged layout, because only instance fields are marshaled.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using BNRNativeWrapper;
#pragma warning disable 1591,SA0001

/// <summary>
/// Without a StructLayout attribute a C# struct still defaults to sequential layout; the two counts
/// come first, then an inline array with room for 2 entries.
/// </summary>
internal struct XfsCdrPositionCapabilitiesList
{
    private UInt32 maxSize;
    private UInt32 size;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2, ArraySubType = UnmanagedType.Struct)]
    public XfsCdrPositionCapabilities[] Items;

    public UInt32 MaxSize
    {
        get { return maxSize; }
        set { maxSize = value; }
    }
}

/// <summary>
/// Pack = 2 places each field on at most a 2-byte boundary, so a uint following a 2-byte field is
/// not pushed to a 4-byte offset; this must match the native packing.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
class SystemStatus
{
    public SystemOperationalStatus operationalStatus;
    public SystemErrorCode errorCode;
    public BNRNativeWrapper.Module.BillTransportStatus billTransportStatus;
    public SystemBillStorageStatus billStorageStatus;
    public SystemCashTypeStatus cashTypeStatus;
};

/// <summary>
/// Most flags are raw uints and only a few have bool properties; field order here is the unmanaged
/// order, so fields must not be reordered.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
public struct XfsCapabilities
{
    internal uint autoPresent;
    internal uint cdType;
    internal XfsEuroArt6Capability euroArt6Capability;
    internal uint trustedUser;
    internal uint maxInBills;
    internal uint maxOutBills;
    internal uint shutterCmd;
    internal uint retract;
    internal uint safeDoorCmd;
    internal uint cashBox;
    internal uint refill;
    internal uint dispense;
    internal uint deposit;
    internal uint intermediateStacker;
    internal uint billTakenSensor;
    internal uint escrow;
    internal uint escrowSize;
    internal uint detector;
    internal XfsCdrPosition defaultRollbackPosition;
    internal XfsCdrPositionCapabilitiesList positionCapabilitiesList;
    internal SelfTestMode selfTestMode;
    /// <summary>
    /// With the default Ansi character set a char marshals as a single byte, not two.
    /// </summary>
    internal char recognitionSensorType;
    internal AntiFishingLevel antiFishingLevel;
    internal uint allowUsbFrontSwitch;
    internal ReportingMode reportingMode;
    internal uint reportUsbConsumption;
    internal uint autoRetract;
    internal uint rejectViaOutlet;
    internal SecuredCommLevel securedCommLevel;

    /// <summary>
    /// The getter treats any nonzero native value as true, for example 2 reads as true, while the
    /// setter always writes exactly 1 or 0.
    /// </summary>
    public bool AllowUsbFrontSwitch
    {
        get { return (allowUsbFrontSwitch != 0); }
        set { allowUsbFrontSwitch = value ? (uint)1 : (uint)0; }
    }
    public bool AutoPresent
    {
        get { return (autoPresent != 0); }
        set { autoPresent = value ? (uint)1 : (uint)0; }
    }
    public bool AutoRetract
    {
        get { return (autoRetract != 0); }
        set { autoRetract = value ? (uint)1 : (uint)0; }
    }
    public bool RejectViaOutlet
    {
        get { return (rejectViaOutlet != 0); }
        set { rejectViaOutlet = value ? (uint)1 : (uint)0; }
    }
    public bool ReportUsbConsumption
    {
        get { return (reportUsbConsumption != 0); }
        set { reportUsbConsumption = value ? (uint)1 : (uint)0; }
    }
};

public struct TransactionStatus
{
    /// <summary>
    /// Copies the native block at data over this instance; data must point to at least as many
    /// bytes as the three uint fields occupy (12).
    /// </summary>
    internal TransactionStatus(IntPtr data) { this = (TransactionStatus)Marshal.PtrToStructure(data, typeof(TransactionStatus)); }
    internal uint currentTransaction;
    internal uint currentOperation;
    internal uint cashAtBezel;

    /// <summary>
    /// The casts do no validation, so a native value with no matching enum member passes through as
    /// a plain number.
    /// </summary>
    public TransactionType CurrentTransaction { get { return (TransactionType)currentTransaction; } }
    /// <summary>
    /// The uint is cast to int unchecked, so values above int.MaxValue come out negative, e.g.
    /// 0xFFFFFFFF becomes -1.
    /// </summary>
    public int CurrentOperation { get { return (int)currentOperation; } }
    public bool CashAtBezel { get { return (cashAtBezel != 0); } }
};

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 2)]
public struct XfsCashOrder
{
    internal XfsCashOrder(IntPtr data) { this = (XfsCashOrder)Marshal.PtrToStructure(data, typeof(XfsCashOrder)); }
    public XfsCurrency Currency;
    public XfsDenomination Denomination;

    private static Encoding DefaultEncoding = System.Text.Encoding.ASCII;
};

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 2)]
struct XfsCdrStatus
{
    internal uint deviceStatus;
    internal uint dispenserStatus;
    internal uint intermediateStackerStatus;
    internal uint safeDoorStatus;
    internal uint shutterStatus;
    internal uint transportStatus;
    internal PositionStatusList positionStatusList;

    /// <summary>
    /// Each property casts its raw uint to the matching enum without checking whether the value is
    /// defined.
    /// </summary>
    public DeviceStatus DeviceStatus { get { return (DeviceStatus)deviceStatus; } }
    public DispenserStatus DispenserStatus { get { return (DispenserStatus)dispenserStatus; } }
    public IntermediateStackerStatus IntermediateStackerStatus { get { return (IntermediateStackerStatus)intermediateStackerStatus; } }
    public SafeDoorStatus SafeDoorStatus { get { return (SafeDoorStatus)safeDoorStatus; } }
    public ShutterStatus ShutterStatus { get { return (ShutterStatus)shutterStatus; } }
    public TransportStatus TransportStatus { get { return (TransportStatus)transportStatus; } }
    public BNRNativeWrapper.PositionStatus[] PositionStatusList
    {
        get
        {
            // The result array is sized from the list's Size count and filled in order with one
            // wrapper per element of Items.
            var list = new BNRNativeWrapper.PositionStatus[positionStatusList.Size];
            int idx = 0;
            foreach (PositionStatus p in positionStatusList.Items)
                list[idx++] = new BNRNativeWrapper.PositionStatus(p);

            return list;
        }
    }
}

/// <summary>
/// Unmanaged size is 12 bytes: 4 one-byte chars, a 4-byte value, two variant bytes and 2 bytes of
/// padding.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 2)]
struct XfsCashType
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    char[] _currencyCode;
    UInt32 _value;
    byte _variant1;
    byte _variant2;
    UInt16 _padding;

    /// <summary>
    /// No null-values allowed!
    /// </summary>
    public string CurrencyCode
    {
        get
        {
            // Trim drops leading and trailing nulls and Replace turns any interior null into a
            // space, e.g. {'E','U','R','\0'} gives "EUR" and {'E','U','\0','R'} gives "EU R".
            return new String(_currencyCode).Trim('\0').Replace('\0', ' ');
        }
        set
        {
            // Shorter strings are padded with nulls to 4 chars, e.g. "EUR" becomes
            // {'E','U','R','\0'}; longer strings are not cut.
            _currencyCode = value.PadRight(4, '\0').ToCharArray();
        }
    }
    public UInt32 Value
    {
        get
        {
            return _value;
        }
        set
        {
            _value = value;
        }
    }
    public string Variant
    {
        get
        {
            // The bytes are stored in reverse: _variant2 holds the first character and _variant1
            // the second, so setting "AB" stores 'A' in _variant2 and 'B' in _variant1, and the
            // getter rebuilds "AB".
            return System.Text.Encoding.ASCII.GetString(new byte[] { _variant2, _variant1 });
        }
        set
        {
            // The value needs at least two ASCII bytes, or the index [1] throws; characters after
            // the second are ignored, and characters outside ASCII encode as '?'.
            _variant1 = System.Text.Encoding.ASCII.GetBytes(value)[1];
            _variant2 = System.Text.Encoding.ASCII.GetBytes(value)[0];
            // The padding is cleared so the two trailing bytes handed to native code are always
            // zero.
            _padding = 0;
        }
    }
    private static Encoding DefaultEncoding = System.Text.Encoding.ASCII;
};

/// <summary>
/// Three uints, 12 bytes; the setters store enum values back as their raw numbers.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 2)]
struct PositionStatus
{
    UInt32 position;
    UInt32 contentStatus;
    UInt32 shutterStatus;

    public DevicePosition Position
    {
        get { return (DevicePosition)position; }
        set { position = (uint)value; }
    }
    public DeviceContentStatus ContentStatus
    {
        get { return (DeviceContentStatus)contentStatus; }
        set { contentStatus = (uint)value; }
    }
    public ShutterStatus ShutterStatus
    {
        get { return (ShutterStatus)shutterStatus; }
        set { shutterStatus = (uint)value; }
    }
};

/// <summary>
/// Size pins the unmanaged size at 21390 bytes; after the 4-byte count and the 20758-byte logical
/// list, 628 bytes remain for the physical list.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1, Size = 21390)]
struct XfsCashUnit
{
    private UInt32 transportCount;
    internal LogicalCashUnitList LogicalCashUnitList;
    internal PhysicalCashUnitList PhysicalCashUnitList;

    public UInt32 TransportCount
    {
        get { return transportCount; }
        set { transportCount = value; }
    }

    private static Encoding DefaultEncoding = System.Text.Encoding.ASCII;
};

/// <summary>
/// Size = 8 matches 4 one-byte currency characters plus a 4-byte exponent.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Size = 8)]
public struct XfsCurrency
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    char[] currencyCode;
    UInt32 exponent;

    /// <summary>
    /// No null-values allowed!
    /// </summary>
    public string CurrencyCode {
        get {
            return new String(currencyCode).Trim('\0').Replace('\0', ' ');
        } 

        set {
            currencyCode = value.PadRight(4, '\0').ToCharArray();
        }
    } 
    public UInt32 Exponent {
        get {
            return exponent;
        }
        set {
            exponent = value;
        }
    }
};

/// <summary>
/// With Pack = 2 and a 4-byte IntPtr this comes to 250 bytes: 12 cash type, 170 secondary list, 12
/// for three uints, 20 unit id, 12 for three counts, 20 counters and 4 pointer.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 2)]
struct XfsLogicalCashUnit
{
    public XfsCashType CashType;
    public XfsCashTypeList SecondaryCashTypes;
    UInt32 number;
    UInt32 cuKind;
    UInt32 cuType;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
    char[] unitId;
    UInt32 initialCount;
    UInt32 count;
    UInt32 status;
    public ExtendedCounters ExtendedCounters; /* 20 Byte*/ 
    /// <summary>
    /// Holds a native address rather than an embedded struct; PhysicalCashUnit dereferences it on
    /// every read.
    /// </summary>
    internal IntPtr/*XfsPhysicalCashUnit*/ physicalCashUnitPtr;

    public uint Number
    {
        get { return number; }
        set { number = value; }
    }

    public uint CuKind
    {
        get { return cuKind; }
        set { cuKind = value; }
    }

    public uint CuType
    {
        get { return cuType; }
        set { cuType = value; }
    }

    /// <summary>
    /// No null-values allowed!
    /// </summary>
    public String UnitId
    {
        get
        { 
            return new String(unitId).Trim('\0').Replace('\0',' ');
        }
        set
        {
            // Pads with nulls to the 20-char inline array; the getter reverses this by trimming
            // nulls.
            unitId = value.PadRight(20, '\0').ToCharArray();
        }
    }

    public UInt32 InitialCount
    {
        get { return initialCount; }
        set { initialCount = value; }
    }

    public uint Count
    {
        get { return count; }
        set { count = value; }
    }

    public uint Status
    {
        get { return status; }
        set { status = value; }
    }

    public XfsPhysicalCashUnit PhysicalCashUnit
    {
        get
        {
            // Any exception from the copy is swallowed and a default value is returned instead, so
            // callers see empty fields rather than an error.
            XfsPhysicalCashUnit result = default(XfsPhysicalCashUnit);
            try
            {
                result = (XfsPhysicalCashUnit)Marshal.PtrToStructure(physicalCashUnitPtr, typeof(XfsPhysicalCashUnit));
            }
            catch { }
            return result;
        }
    }

    private static Encoding DefaultEncoding = System.Text.Encoding.ASCII;
};

/// <summary>
/// The 5-char name and 20-char unit id fill 25 bytes; with Pack = 2 one padding byte puts count at
/// offset 26.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 2)]
struct XfsPhysicalCashUnit
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
    char[] name;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
    char[] unitId;
    UInt32 count;
    XfsThreshold threshold;
    UInt32 status;
    UInt32 thresholdStatus;
    UInt32 thresholdMode;
    UInt32 lockStatus;

    public string Name
    {
        get
        {
            return new String(name).Trim('\0').Replace('\0', ' ');
        }
        set
        {
            this.name = value.PadRight(5, '\0').ToCharArray();
        }
    }
    public string UnitId
    {
        get
        {
            return new String(unitId).Trim('\0').Replace('\0', ' ');
        }
        set
        {
            this.unitId = value.PadRight(20, '\0').ToCharArray();
        }
    }
    public UInt32 Count {
        get{ return count;}
        set{count = value;}
    }
    public XfsThreshold Threshold {
        get{return threshold;}
        set{threshold = value;}
    }
    public uint Status {
        get{return status;}
        set{status = value;}
    }
    public uint ThresholdStatus {
        get{return thresholdStatus;}
        set{thresholdStatus = value;}
    }
    public uint ThresholdMode {
        get{return thresholdMode;}
        set{thresholdMode = value;}
    }
    /// <summary>
    /// Nonzero reads as locked; the setter writes 1 or 0.
    /// </summary>
    public bool LockStatus {
        get {return(lockStatus != 0);}
        set{lockStatus = value ? (uint)1 : (uint)0;}
    }
    private static Encoding DefaultEncoding = System.Text.Encoding.ASCII;
};


/// <summary>
/// Four consecutive uints, 16 bytes, with no padding at Pack = 1.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
struct XfsThreshold
{
    UInt32 full;
    UInt32 high;
    UInt32 low;
    UInt32 empty;

    public uint  Full
    {
        get { return full; }
        set { full = value; }
    }
    public uint High
    {
        get { return high; }
        set { high = value; }
    }
    public uint Low
    {
        get { return low; }
        set { low = value; }
    }
    public uint Empty
    {
        get { return empty; }
        set { empty = value; }
    }
};

/// <summary>
/// Five uints give the 20 bytes noted where XfsLogicalCashUnit embeds this struct.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
struct ExtendedCounters
{
    private UInt32 depositCount;
    private UInt32 retractedCount;
    private UInt32 emptiedCount;
    private UInt32 forgeryCount;
    private UInt32 disappearedCount;

    public uint DepositCount {
        get { return depositCount; }
        set { depositCount = value; }
    }
    public uint RetractedCount {
        get { return retractedCount; }
        set { retractedCount = value; }
    }
    public uint EmptiedCount {
        get { return emptiedCount; }
        set { emptiedCount = value; }
    }
    public uint ForgeryCount {
        get { return forgeryCount; }
        set { forgeryCount = value; }
    }
    public uint DisappearedCount {
        get { return disappearedCount; }
        set { disappearedCount = value; }
    }
};

/// <summary>
/// Read-only view with default sequential layout: 5 one-byte chars, then a ushort aligned to offset
/// 6, for 8 bytes in all.
/// </summary>
struct SimplifiedPcu
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
    char[] name;
    UInt16 count;

    public string Name
    {
        get
        {
            return new String(name).Trim('\0').Replace('\0', ' ');
        }
    }

    public UInt16 Count
    {
        get { return count; }
    }

    private static Encoding DefaultEncoding = System.Text.Encoding.ASCII;
};

/// <summary>
/// Sets or gets information on supported denominations
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 2)]
public struct XfsDenominationInfo
{
    /// <summary>
    /// Assigning this copies every field of info, since the struct is a value type.
    /// </summary>
    public XfsDenominationInfo(ref XfsDenominationInfo info) { this = info; }
    internal XfsCashType cashType;
    public BNRNativeWrapper.CashUnit.CashType CashType { get { return new BNRNativeWrapper.CashUnit.CashType(cashType); } }
    /// <summary>
    /// Returns a copy of the struct, not a reference to it.
    /// </summary>
    public XfsDenominationInfo ToStruct() { return this; }
    /// <summary>
    /// Only instance fields define the unmanaged layout, in declaration order: cashType, _enabled,
    /// SecurityLevel, StudyVersion, BillsetCompatibilityNr, RecognitionSensorType; the methods and
    /// properties interleaved between them do not affect it.
    /// </summary>
    UInt32 _enabled;
    public UInt32 SecurityLevel; // 0,1,3,5,7
    public char StudyVersion;
    public UInt32 BillsetCompatibilityNr;
    public char RecognitionSensorType;

    /// <summary>
    /// Produces "CTinfo " followed by value, variant and currency code separated by slashes, all
    /// read through the CashType wrapper.
    /// </summary>
    public override string ToString()
    {
        StringBuilder str = new StringBuilder();
        str.Append("CTinfo");
        str.Append(" ");
        str.Append(CashType.Value);
        str.Append("/").Append(CashType.Variant);
        str.Append("/").Append(CashType.CurrencyCode);
        return str.ToString();
    }

    public EnableDenomination Enabled
    {
        // Zero maps to False and any other native value to True; the setter writes 1 only for
        // True, so every other enum value is stored as 0.
        get { return (_enabled == 0) ? EnableDenomination.False : EnableDenomination.True; }
        set { _enabled = (value == EnableDenomination.True) ? (uint)1 : (uint)0; }
    }

    private static Encoding DefaultEncoding = System.Text.Encoding.ASCII;
};

/// <summary>
/// Pack = 1 gives 170 bytes: a count byte, one padding byte and 14 inline 12-byte cash types; only
/// the first Size entries are meaningful.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
struct XfsCashTypeList
{
    [MarshalAs(UnmanagedType.U1)]
    public byte Size;
    private byte _padding;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 14, ArraySubType = UnmanagedType.Struct)]
    XfsCashType[] _items;

    public XfsCashType[] Items
    {
        get { return _items; }
        set { _items = value; }
    }
};

/// <summary>
/// 8 bytes of counts plus 83 entries of 250 bytes give exactly 20758 when IntPtr is 4 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2, Size = 20758)]
struct LogicalCashUnitList
{
    public UInt32 MaxSize;
    public UInt32 Size;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 83, ArraySubType = UnmanagedType.Struct)]
    public XfsLogicalCashUnit[] Items;

    /// <summary>
    /// Shows only the capacity and count, not the entries themselves.
    /// </summary>
    public override string ToString()
    {
        StringBuilder str = new StringBuilder();
        str.Append("LCU:");
        str.Append(this.MaxSize).Append("  ");
        str.Append(this.Size).Append("  ");

        return str.ToString();
    }

};

/// <summary>
/// Two ints, 8 bytes, with unit first in memory.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Size = 8)]
public struct XfsDenominationItem
{
    /// <summary>
    /// The argument order (count, unit) is the reverse of the field order, e.g. new
    /// XfsDenominationItem(3, 20) gives Unit 20 and Count 3.
    /// </summary>
    public XfsDenominationItem(int count, int unit) { this.unit = unit; this.count = count; }
    int unit;
    int count;

    public int Unit
    {
        get { return unit; }
        set { unit = value; }
    }
    public int Count
    {
        get { return count; }
        set { count = value; }
    }
};
