/*
 * Declares one Module subclass per module kind. Each subclass passes a module id to the base class
 * and overrides ReadItems to decode its own status layout. ReadItems marshals the module-specific
 * status struct from the pointer and forwards its Size and the raw data of its Items to
 * ElementStatus.Read, which keeps only the first Size entries. Main module, spine, cashbox and
 * bundler use a fixed class id, while recycler and loader take their id from the caller, so each
 * instance can name a distinct module.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BNRNativeWrapper.Module.Element;
using SM.Devices.Ixrifen.Native.Devices.Service;

namespace BNRNativeWrapper.Module.MainModule
{
    /// <summary>
    /// Each namespace that declares BillTransportStatus gets its own copy with the single value
    /// MediaInMouth = 0. The copies are distinct types and do not convert into one another.
    /// </summary>
    public enum BillTransportStatus
    {
        MediaInMouth = 0
    }

    public class MainModule : Module
    {
        public MainModule() : base((uint)ModuleClass.MAIN_MODULE_CLASS) { }

        internal override List<ElementStatus> ReadItems(IntPtr ptr)
        {
            // The pointer must address a status buffer of this module's layout; a buffer filled
            // for another module kind yields the wrong Size and items.
            var status = Marshal.PtrToStructure<MainModuleStatusStruct>(ptr);
            return ElementStatus.Read(status.Size, status.Items.Select(x => x.data));
        }
    }
}

namespace BNRNativeWrapper.Module.Spine
{
    public enum BillTransportStatus
    {
        MediaInMouth = 0
    }

    public class Spine : Module
    {
        public Spine() : base((uint)ModuleClass.SPINE_CLASS) { }

        internal override List<ElementStatus> ReadItems(IntPtr ptr)
        {
            var status = Marshal.PtrToStructure<SpineStatusStruct>(ptr);
            return ElementStatus.Read(status.Size, status.Items.Select(x => x.data));
        }
    }
}

namespace BNRNativeWrapper.Module.Cashbox
{
    public class Cashbox : Module
    {
        public Cashbox() : base((uint)ModuleClass.CASHBOX_CLASS) { }

        internal override List<ElementStatus> ReadItems(IntPtr ptr)
        {
            var status = Marshal.PtrToStructure<CashboxStatusStruct>(ptr);
            return ElementStatus.Read(status.Size, status.Items.Select(x => x.data));
        }

        internal override object FailureHistory
        {
            // Passes the native failure-history call to the base Read helper, with the result
            // marshaled as the cashbox layout. No other module class here overrides this.
            get { return Read<CashboxFailureHistoryStruct>(NativeLibWrapper.bnr_ModuleGetFailureHistory); }
        }
    }
}

namespace BNRNativeWrapper.Module.Bundler
{
    public class Bundler : Module
    {
        public Bundler() : base((uint)ModuleClass.BUNDLER_CLASS) { }

        internal override List<ElementStatus> ReadItems(IntPtr ptr)
        {
            var status = Marshal.PtrToStructure<BundlerStatusStruct>(ptr);
            return ElementStatus.Read(status.Size, status.Items.Select(x => x.data));
        }
    }
}

namespace BNRNativeWrapper.Module.Recycler
{
    public enum BillTransportStatus
    {
        MediaInMouth = 0
    }

    public class Recycler : Module
    {
        /// <summary>
        /// The id goes to the base unchanged; for example, the tests read the recycler with id
        /// 0xE0301.
        /// </summary>
        public Recycler(uint id) : base(id) { }

        internal override List<ElementStatus> ReadItems(IntPtr ptr)
        {
            var status = Marshal.PtrToStructure<RecyclerStatusStruct>(ptr);
            return ElementStatus.Read(status.Size, status.Items.Select(x => x.data));
        }
    }
}

namespace BNRNativeWrapper.Module.Loader
{
    public enum BillTransportStatus
    {
        MediaInMouth = 0
    }

    public class Loader : Module
    {
        public Loader(uint id) : base(id) { }

        internal override List<ElementStatus> ReadItems(IntPtr ptr)
        {
            var status = Marshal.PtrToStructure<LoaderStatusStruct>(ptr);
            return ElementStatus.Read(status.Size, status.Items.Select(x => x.data));
        }
    }
}
