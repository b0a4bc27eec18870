/*
 * Wraps one device module so that every property other than Id calls a native function with the
 * module's Id and a freshly allocated, zeroed unmanaged buffer, then converts the buffer before it
 * is freed. All of these reads go through the generic Read helper, which throws on any non-zero
 * native result. Status decodes the common id and operational status itself and hands the
 * module-specific variant region to the subclass through ReadItems. The file also builds
 * identification objects, and turns a raw 32-byte system-status overview into a typed overview
 * chosen by the class bits of the module id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SM.Devices.Ixrifen.Native.Devices.Service;

namespace BNRNativeWrapper.Module
{
    /// <summary>
    /// One module of the device. Every property reads the device afresh.
    /// </summary>
    public abstract class Module
    {
        /// <summary>
        /// Subclasses pass the native module id, which every native call made through Read receives
        /// as its first argument.
        /// </summary>
        protected Module(uint id)
        {
            Id = id;
        }

        public uint Id { get; private set; }

        /// <summary>
        /// The module status: the common part, then the variant of this module's type.
        /// </summary>
        public Status Status
        {
            get
            {
                // The buffer is sized for ModuleStatusStruct (544 bytes). The first 8 bytes hold
                // Id and OperationalStatus. Every variant, LoaderStatus included, sits at
                // FieldOffset 8, so its offset only locates the start of the variant region, and
                // ReadItems gets ptr + 8 whatever the module type is.
                return Read<ModuleStatusStruct, Status>(NativeLibWrapper.bnr_ModuleGetStatus, ptr =>
                {
                    var common = (ModuleStatusBaseClassStruct)Marshal.PtrToStructure(ptr, typeof(ModuleStatusBaseClassStruct));
                    return new Status()
                    {
                        Id = common.Id,
                        OperationalStatus = (OperationalStatus)common.OperationalStatus,
                        Items = ReadItems(ptr + (int)Marshal.OffsetOf(typeof(ModuleStatusStruct), "LoaderStatus"))
                    };
                });
            }
        }

        /// <summary>
        /// The element statuses of the variant at ptr.
        /// </summary>
        internal abstract List<Element.ElementStatus> ReadItems(IntPtr ptr);

        public CashUnit.CashType CashType
        {
            // The getter copies the native XfsCashType out of the buffer before Read frees it, so
            // the returned CashType holds no pointer into unmanaged memory.
            get { return Read<XfsCashType, CashUnit.CashType>(NativeLibWrapper.bnr_ModuleGetCashType, ptr => new CashUnit.CashType((XfsCashType)Marshal.PtrToStructure(ptr, typeof(XfsCashType)))); }
            set
            {
                // The write is routed through Read to reuse its allocation, zeroing and error
                // check. The struct is marshaled into the buffer, the native setter gets the
                // pointer, and the dummy result 0 is discarded. A non-zero native return still
                // throws.
                Read<XfsCashType, int>((id, ptr) =>
                {
                    // The fDeleteOld argument is false because the buffer was just zeroed and
                    // holds no earlier structure whose references would need freeing.
                    Marshal.StructureToPtr(value.ToStruct(), ptr, false);
                    return NativeLibWrapper.bnr_ModuleSetCashType(id, ptr);
                }, ptr => 0);
            }
        }

        public Identification Identification
        {
            // The buffer is 7330 bytes, and the conversion into Identification happens inside the
            // read callback, before the buffer is released.
            get { return Read<ModuleIdentificationStruct, Identification>(NativeLibWrapper.bnr_ModuleGetIdentification, ptr => new Identification((ModuleIdentificationStruct)Marshal.PtrToStructure(ptr, typeof(ModuleIdentificationStruct)))); }
        }

        internal BillCassetteExchangeHistoryStruct BillCassetteExchangeHistory
        {
            get { return Read<BillCassetteExchangeHistoryStruct>(NativeLibWrapper.bnr_ModuleGetBillCassetteExchangeHistory); }
        }

        /// <summary>
        /// Because the property is virtual and typed object, a subclass may override it to return a
        /// different failure-history struct. The base version reads the 16-byte
        /// ModuleFailureHistoryStruct.
        /// </summary>
        internal virtual object FailureHistory
        {
            get { return Read<ModuleFailureHistoryStruct>(NativeLibWrapper.bnr_ModuleGetFailureHistory); }
        }

        internal ModuleRestartHistoryStruct RestartHistory
        {
            get { return Read<ModuleRestartHistoryStruct>(NativeLibWrapper.bnr_ModuleGetRestartHistory); }
        }

        public override string ToString()
        {
            // The id is printed in hex. For example, id 918017 gives the runtime class name
            // followed by 0xE0201.
            return string.Format("{0} 0x{1:X}", GetType().Name, Id);
        }

        /// <summary>
        /// This is the plain-struct case: the buffer type and the result type are the same, and the
        /// buffer is copied straight into T.
        /// </summary>
        internal T Read<T>(Func<uint, IntPtr, int> call)
        {
            return Read<T, T>(call, ptr => (T)Marshal.PtrToStructure(ptr, typeof(T)));
        }

        /// <summary>
        /// Calls the native function with a zeroed buffer of TStruct's size and reads the result
        /// before the buffer is freed. A non-zero result throws.
        /// </summary>
        internal TResult Read<TStruct, TResult>(Func<uint, IntPtr, int> call, Func<IntPtr, TResult> read)
        {
            // The size comes from the marshaled layout, so the Size given in a StructLayout
            // attribute decides how many bytes the native side may write.
            int size = Marshal.SizeOf(typeof(TStruct));
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                // Zeroing first means that any field the native call leaves untouched reads back
                // as 0 rather than leftover heap contents.
                UnsafeMethods.memset(ptr, 0, (uint)size);
                int result = call(Id, ptr);
                // The native side reports failure as a negative code. For example, a result of -5
                // raises CreateException(5).
                if (result != 0)
                    throw BnrExceptionFactory.CreateException(-result);
                // The read callback must copy out everything it needs, because the finally block
                // frees ptr even when read itself throws.
                return read(ptr);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }

    public class Identification
    {
        internal Identification(ModuleIdentificationStruct identification)
        {
            // The fixed 64- and 256-element arrays are padded with NUL characters. TrimEnd removes
            // only the trailing padding, so a NUL in the middle stays in the string.
            Name = new string(identification.Name).TrimEnd('\0');
            Description = new string(identification.Description).TrimEnd('\0');
            // Only the first Size of the 20 marshaled slots are used. Take caps a Size above 20 at
            // 20, and a Size of 0 gives an empty array.
            Components = identification.Components.Take((int)identification.Size).Select(x => new Component(x)).ToArray();
        }

        public string Description { get; private set; }
        public string Name { get; private set; }
        public Component[] Components { get; private set; }

        public override string ToString()
        {
            // Components are joined with commas. For example, the result could be "Name (Desc)
            // 1:2.3.4, 7:1.0.0".
            return string.Format("{0} ({1}) {2}", Name, Description, string.Join(", ", Components.Select(x => x.ToString())));
        }
    }

    public class Component
    {
        internal Component(ComponentStruct component)
        {
            Id = component.Id;
            Version = new FullVersion(component.Version);
        }

        public uint Id { get; private set; }
        public FullVersion Version { get; private set; }

        public override string ToString()
        {
            // This formats as id:version, for example 3:1.2.0.
            return string.Format("{0}:{1}", Id, Version);
        }
    }

    public class FullVersion
    {
        internal FullVersion(FullVersionStruct version)
        {
            Major = version.Major;
            Minor = version.Minor;
            Service = version.Service;
        }

        public uint Major { get; private set; }
        public uint Minor { get; private set; }
        public uint Service { get; private set; }

        public override string ToString()
        {
            return string.Format("{0}.{1}.{2}", Major, Minor, Service);
        }
    }

    /// <summary>
    /// The three uints use 12 bytes, and the fixed Size of 18 adds 6 unused bytes. That makes
    /// ComponentStruct 4 + 18 + 4 + 4 + 320 = 350 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2, Size = 18)]
    internal struct FullVersionStruct
    {
        public uint Major;
        public uint Minor;
        public uint Service;
    }

    /// <summary>
    /// Module id, component count, name and description, then 20 components of 350 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 2, Size = 7330)]
    internal struct ModuleIdentificationStruct
    {
        public uint Id;
        public uint Size;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public char[] Name;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public char[] Description;
        /// <summary>
        /// Exactly 20 components are always marshaled. Size tells how many of them Identification
        /// keeps.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20, ArraySubType = UnmanagedType.Struct)]
        public ComponentStruct[] Components;
    }

    #region Status overviews

    /// <summary>
    /// Status overview of one module as the system status reports it: 32 bytes holding the module
    /// id, operational status, error code, bill storage, bill transport and cash type statuses.
    /// </summary>
    public class ModuleStatusOverviewBaseClass
    {
        public uint Id { get; set; }
        public OperationalStatus OperationalStatus { get; set; }

        /// <summary>
        /// Offsets are 0 id, 4 operational status, 8 error code, 12 bill storage, 16 bill transport
        /// and 20 cash type status, and bytes 24 to 31 are not read. BitConverter uses the
        /// machine's byte order and throws if data is shorter than 24 bytes.
        /// </summary>
        internal static ModuleStatusOverviewBaseClass Create(byte[] data)
        {
            uint id = BitConverter.ToUInt32(data, 0);
            var errorCode = (BnrModuleErrorCode)BitConverter.ToUInt32(data, 8);
            var billStorageStatus = (BillStorageStatus)BitConverter.ToUInt32(data, 12);
            uint billTransportStatus = BitConverter.ToUInt32(data, 16);
            var cashTypeStatus = (CashTypeStatus)BitConverter.ToUInt32(data, 20);

            ModuleStatusOverviewBaseClass overview;
            // Masking with 0xFFF00 keeps bits 8 to 19 and drops the low byte. For example, id
            // 918017 (0xE0201) becomes 918016 (0xE0200), which is CASHBOX_CLASS.
            switch ((ModuleClass)(id & 0xFFF00))
            {
                // Each branch copies only the decoded values its overview type has fields for. The
                // rest of the decoded values are dropped.
                case ModuleClass.MAIN_MODULE_CLASS:
                    overview = new MainModuleStatusOverview() { errorCode = errorCode, billTransportStatus = (MainModule.BillTransportStatus)billTransportStatus };
                    break;
                case ModuleClass.SPINE_CLASS:
                    overview = new SpineStatusOverview() { errorCode = errorCode, billTransportStatus = (Spine.BillTransportStatus)billTransportStatus };
                    break;
                case ModuleClass.CASHBOX_CLASS:
                    overview = new CashboxStatusOverview() { errorCode = errorCode, billStorageStatus = billStorageStatus };
                    break;
                case ModuleClass.RECYCLER_CLASS:
                    overview = new RecyclerStatusOverview() { errorCode = errorCode, billStorageStatus = billStorageStatus, billTransportStatus = (Recycler.BillTransportStatus)billTransportStatus, cashTypeStatus = cashTypeStatus };
                    break;
                case ModuleClass.LOADER_CLASS:
                    overview = new LoaderStatusOverview() { errorCode = errorCode, billStorageStatus = billStorageStatus, billTransportStatus = (Loader.BillTransportStatus)billTransportStatus, cashTypeStatus = cashTypeStatus };
                    break;
                case ModuleClass.BUNDLER_CLASS:
                    overview = new BundlerStatusOverview() { errorCode = errorCode, billStorageStatus = billStorageStatus };
                    break;
                case ModuleClass.BARCODE_READER_CLASS:
                    overview = new BarcodeReaderStatusOverview() { errorCode = errorCode };
                    break;
                default:
                    // A class not listed in the switch, such as CASHMODULELOCK_CLASS, gets a plain
                    // StatusOverview carrying only Id and OperationalStatus.
                    overview = new StatusOverview();
                    break;
            }
            // Id and OperationalStatus are set after the switch so that every branch, the default
            // included, receives them.
            overview.Id = id;
            overview.OperationalStatus = (OperationalStatus)BitConverter.ToUInt32(data, 4);
            return overview;
        }
    }

    public class StatusOverview : ModuleStatusOverviewBaseClass
    {
    }

    /// <summary>
    /// Status of one module with the status of each of its elements.
    /// </summary>
    public class Status : StatusOverview
    {
        /// <summary>
        /// Items is filled by the subclass's ReadItems from the variant region of the status
        /// buffer.
        /// </summary>
        public List<Element.ElementStatus> Items { get; set; }
    }

    public class MainModuleStatusOverview : ModuleStatusOverviewBaseClass
    {
        public BnrModuleErrorCode errorCode;
        public MainModule.BillTransportStatus billTransportStatus;
    }

    public class SpineStatusOverview : ModuleStatusOverviewBaseClass
    {
        public BnrModuleErrorCode errorCode;
        public Spine.BillTransportStatus billTransportStatus;
    }

    public class CashboxStatusOverview : ModuleStatusOverviewBaseClass
    {
        public BnrModuleErrorCode errorCode;
        public BillStorageStatus billStorageStatus;
    }

    public class BundlerStatusOverview : ModuleStatusOverviewBaseClass
    {
        public BnrModuleErrorCode errorCode;
        public BillStorageStatus billStorageStatus;
    }

    /// <summary>
    /// Recycler and loader are the only overviews that carry all four decoded values: error code,
    /// storage status, transport status and cash type status.
    /// </summary>
    public class RecyclerStatusOverview : ModuleStatusOverviewBaseClass
    {
        public BnrModuleErrorCode errorCode;
        public BillStorageStatus billStorageStatus;
        public Recycler.BillTransportStatus billTransportStatus;
        public CashTypeStatus cashTypeStatus;
    }

    public class LoaderStatusOverview : ModuleStatusOverviewBaseClass
    {
        public BnrModuleErrorCode errorCode;
        public BillStorageStatus billStorageStatus;
        public Loader.BillTransportStatus billTransportStatus;
        public CashTypeStatus cashTypeStatus;
    }

    public class BarcodeReaderStatusOverview : ModuleStatusOverviewBaseClass
    {
        public BnrModuleErrorCode errorCode;
    }

    #endregion

    #region Element status structs

    // Each element reports its id and operational status, then its own functional status and
    // error code; the id's upper 16 bits give the element's ClassType.

    public struct ElementStatusStruct
    {
        /// <summary>
        /// Element structs that have no extra status stop after Id and OperationalStatus.
        /// </summary>
        public uint Id;
        public OperationalStatus OperationalStatus;
    }

    public struct SensorStatusStruct
    {
        public uint Id;
        public OperationalStatus OperationalStatus;
        public SensorFunctionalStatus FunctionalStatus;
    }

    public struct CoverStatusStruct
    {
        public uint Id;
        public OperationalStatus OperationalStatus;
        public CoverFunctionalStatus FunctionalStatus;
    }

    public struct MotorStatusStruct
    {
        public uint Id;
        public OperationalStatus OperationalStatus;
        public MotorFunctionalStatus FunctionalStatus;
        public MotorErrorCode ErrorCode;
    }

    public struct StackerStatusStruct
    {
        public uint Id;
        public OperationalStatus OperationalStatus;
        public StackerFunctionalStatus FunctionalStatus;
        public StackerErrorCode ErrorCode;
    }

    public struct BundlerDivSystemStatusStruct
    {
        public uint Id;
        public OperationalStatus OperationalStatus;
        public BundlerDivSystemFunctionalStatus FunctionalStatus;
        public BundlerDivSystemErrorCode ErrorCode;
    }

    public struct RecognitionSensorStatusStruct
    {
        public uint Id;
        public OperationalStatus OperationalStatus;
        /// <summary>
        /// The recognition sensor keeps two raw uint functional statuses, one for up and one for
        /// down, instead of a single enum.
        /// </summary>
        public uint upFunctionalStatus;
        public uint downFunctionalStatus;
        public RecognitionSensorErrorCode ErrorCode;
    }

    public struct PositionerStatusStruct
    {
        public uint Id;
        public OperationalStatus OperationalStatus;
        public PositionerFunctionalStatus FunctionalStatus;
        public PositionerErrorCode ErrorCode;
    }

    public struct CashboxStackHeightStatusStruct
    {
        public uint Id;
        public OperationalStatus OperationalStatus;
        public CashboxStackHeightFunctionalStatus FunctionalStatus;
        public CashboxStackHeightErrorCode ErrorCode;
    }

    public struct FlapStatusStruct
    {
        /// <summary>
        /// Flap elements follow the shared element pattern: a functional status followed by an
        /// error code.
        /// </summary>
        public uint Id;
        public OperationalStatus OperationalStatus;
        public FlapFunctionalStatus FunctionalStatus;
        public FlapErrorCode ErrorCode;
    }

    public struct SpineInterfaceDiverterStatusStruct
    {
        public uint Id;
        public OperationalStatus OperationalStatus;
        public SpineInterfaceDiverterFunctionalStatus FunctionalStatus;
        public SpineInterfaceDiverterErrorCode ErrorCode;
    }

    public struct TapePositionStatusStruct
    {
        public uint Id;
        public OperationalStatus OperationalStatus;
        public TapePositionFunctionalStatus FunctionalStatus;
        public TapePositionErrorCode ErrorCode;
    }

    public struct PressurePlateStatusStruct
    {
        public uint Id;
        public OperationalStatus OperationalStatus;
        public PressurePlateFunctionalStatus FunctionalStatus;
        public PressurePlateErrorCode ErrorCode;
    }

    public struct DiverterStatusStruct
    {
        public uint Id;
        public OperationalStatus OperationalStatus;
        public DiverterFunctionalStatus FunctionalStatus;
        public DiverterErrorCode ErrorCode;
    }

    #endregion
}
