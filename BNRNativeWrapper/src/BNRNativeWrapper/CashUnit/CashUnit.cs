/*
 * Turns the native cash unit records into editable managed objects and writes them back. Each
 * class is built from its Xfs struct, exposes the fields as settable properties, and rebuilds the
 * struct with ToStruct. Physical and logical units keep the struct they were read from in raw;
 * ToStruct starts from that copy and overwrites only the exposed fields. CashUnit reads the whole
 * record and links each logical unit to the physical unit of the same name. It writes everything
 * back into one unmanaged buffer, where each logical unit's pointer points into that buffer's own
 * physical list. Clone gives deep copies whose links point to the copied units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace BNRNativeWrapper.CashUnit
{
    /// <summary>
    /// Kind of a logical cash unit; the upper-case names are the device's roles.
    /// </summary>
    public enum CashUnitKind
    {
        /// <summary>
        /// LOADER, RECYCLER and CASHBOX share values with the names above them, so ToString of such
        /// a value may give either name.
        /// </summary>
        UNKNOWN = 0,
        BillCassette = 1,
        LOADER = BillCassette,
        BillRecycling = 2,
        RECYCLER = BillRecycling,
        BillStacker = 3,
        CASHBOX = BillStacker,
        BillReject = 4
    }

    public enum CashUnitStatus
    {
        Ok = 0,
        Empty = 1,
        Inoperative = 2,
        Missing = 3,
        NoValid = 4,
        NoCashUnit = 5,
        Manip = 6
    }

    public enum CashUnitType
    {
        BillCassette,
        BillEcofeedBox,
        BillMoveable,
        BillRecycler,
        BillReject,
        BillRetractingCassette,
        BillServiceBox,
        BillStacker,
        Coin,
        CoinCashbox,
        CoinRetractingCassette,
        Digit,
        Image
    }

    /// <summary>
    /// A denomination: value in the currency's smallest unit, currency code and variant.
    /// </summary>
    public class CashType : ICloneable
    {
        internal CashType(XfsCashType cashType)
        {
            // Value goes from uint to int here and back in ToStruct; both casts keep the bits, so
            // any native value round-trips unchanged.
            Value = (int)cashType.Value;
            CurrencyCode = cashType.CurrencyCode;
            Variant = cashType.Variant;
        }

        public int Value { get; set; }
        public string CurrencyCode { get; set; }
        public string Variant { get; set; }

        internal XfsCashType ToStruct()
        {
            var cashType = new XfsCashType();
            cashType.Value = (uint)Value;
            cashType.CurrencyCode = CurrencyCode;
            cashType.Variant = Variant;
            return cashType;
        }

        public object Clone()
        {
            // A shallow copy is enough, since an int and two strings are copied as they are.
            return MemberwiseClone();
        }

        public override string ToString()
        {
            return string.Format("{0} {1} {2}", Value, CurrencyCode, Variant);
        }
    }

    /// <summary>
    /// Notes levels of a physical unit. A class, so the levels can be changed in place.
    /// </summary>
    public class Threshold : ICloneable
    {
        public int Full { get; set; }
        public int High { get; set; }
        public int Low { get; set; }
        public int Empty { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    public class PhysicalCashUnit : ICloneable
    {
        // The native record, which keeps the fields this class does not show.
        internal XfsPhysicalCashUnit raw;

        internal PhysicalCashUnit(XfsPhysicalCashUnit pcu)
        {
            raw = pcu;
            Name = pcu.Name;
            Count = (int)pcu.Count;
            Locked = pcu.LockStatus;
            // Each unit gets a Threshold of its own, so changing one unit's levels never changes
            // another's.
            Threshold = new Threshold() { Full = (int)pcu.Threshold.Full, High = (int)pcu.Threshold.High, Low = (int)pcu.Threshold.Low, Empty = (int)pcu.Threshold.Empty };
            Status = (CashUnitStatus)pcu.Status;
        }

        public string Name { get; set; }
        public int Count { get; set; }
        public bool Locked { get; set; }
        public Threshold Threshold { get; set; }
        public CashUnitStatus Status { get; set; }

        internal XfsPhysicalCashUnit ToStruct()
        {
            // raw is a struct, so pcu is a copy: the stored record is not changed, and the fields
            // this class does not expose pass through as they were read. A unit read with Count 5
            // and then set to 7 writes Count 7 and all its other native fields as read.
            var pcu = raw;
            pcu.Name = Name;
            pcu.Count = (uint)Count;
            pcu.LockStatus = Locked;
            var threshold = new XfsThreshold();
            threshold.Full = (uint)Threshold.Full;
            threshold.High = (uint)Threshold.High;
            threshold.Low = (uint)Threshold.Low;
            threshold.Empty = (uint)Threshold.Empty;
            pcu.Threshold = threshold;
            pcu.Status = (uint)Status;
            return pcu;
        }

        public object Clone()
        {
            var clone = (PhysicalCashUnit)MemberwiseClone();
            // The Threshold is copied as well, or the clone and the original would share one set
            // of levels.
            clone.Threshold = (Threshold)Threshold.Clone();
            return clone;
        }
    }

    public class LogicalCashUnit : ICloneable
    {
        internal XfsLogicalCashUnit raw;

        internal LogicalCashUnit(XfsLogicalCashUnit lcu, PhysicalCashUnit pcu)
        {
            raw = lcu;
            CuType = (CashUnitInfoType)lcu.CuType;
            CuKind = (CashUnitKind)lcu.CuKind;
            CashType = new CashType(lcu.CashType);
            // Only the first Size entries of the fixed array hold cash types; the rest are
            // skipped.
            SecondaryCashTypes = lcu.SecondaryCashTypes.Items.Take(lcu.SecondaryCashTypes.Size).Select(x => new CashType(x)).ToList();
            // pcu is null when no physical unit has this logical unit's physical name.
            PhysicalCashUnit = pcu;
            Number = (int)lcu.Number;
            Count = (int)lcu.Count;
        }

        public CashUnitInfoType CuType { get; set; }
        public CashUnitKind CuKind { get; set; }
        public CashType CashType { get; set; }
        public List<CashType> SecondaryCashTypes { get; set; }
        public PhysicalCashUnit PhysicalCashUnit { get; set; }
        public int Number { get; set; }
        public int Count { get; set; }

        internal XfsLogicalCashUnit ToStruct(IntPtr physicalCashUnitPtr)
        {
            var lcu = raw;
            lcu.CuType = (uint)CuType;
            lcu.CuKind = (uint)CuKind;
            lcu.CashType = CashType.ToStruct();
            // A fresh 14-entry array, filled from the start, with later entries left default; a
            // list longer than 14 throws IndexOutOfRangeException.
            var secondary = new XfsCashType[14];
            for (int i = 0; i < SecondaryCashTypes.Count; i++)
                secondary[i] = SecondaryCashTypes[i].ToStruct();
            // The count is stored as a byte.
            lcu.SecondaryCashTypes.Size = (byte)SecondaryCashTypes.Count;
            lcu.SecondaryCashTypes.Items = secondary;
            lcu.Number = (uint)Number;
            lcu.Count = (uint)Count;
            // The caller supplies the pointer, which CashUnit aims at the physical unit in the
            // same buffer.
            lcu.physicalCashUnitPtr = physicalCashUnitPtr;
            return lcu;
        }

        /// <summary>
        /// Copies the cash types; the copy refers to the same physical unit.
        /// </summary>
        public object Clone()
        {
            var clone = (LogicalCashUnit)MemberwiseClone();
            clone.CashType = (CashType)CashType.Clone();
            clone.SecondaryCashTypes = SecondaryCashTypes.Select(x => (CashType)x.Clone()).ToList();
            return clone;
        }
    }

    /// <summary>
    /// The device's logical units, each linked to one of its physical units.
    /// </summary>
    public class CashUnit : ICloneable
    {
        internal CashUnit(IntPtr data)
        {
            // Copies the native record at data into a managed struct; each logical unit's physical
            // unit is then read through its pointer, as the ref constructor notes.
            var cashUnit = (XfsCashUnit)Marshal.PtrToStructure(data, typeof(XfsCashUnit));
            Read(ref cashUnit);
        }

        /// <summary>
        /// Each logical unit's physical unit is read through its pointer, so the native buffer must
        /// still be allocated.
        /// </summary>
        internal CashUnit(ref XfsCashUnit cashUnit)
        {
            Read(ref cashUnit);
        }

        private void Read(ref XfsCashUnit cashUnit)
        {
            TransportCount = (int)cashUnit.TransportCount;
            // Physical units are read first, because each logical unit is then linked to one of
            // them by name.
            PhysicalCashUnits = cashUnit.PhysicalCashUnitList.Items.Take((int)cashUnit.PhysicalCashUnitList.Size).Select(x => new PhysicalCashUnit(x)).ToList();
            LogicalCashUnits = new List<LogicalCashUnit>();
            for (int i = 0; i < cashUnit.LogicalCashUnitList.Size; i++)
            {
                var lcu = cashUnit.LogicalCashUnitList.Items[i];
                // Find returns the first physical unit with the matching name, or null when there
                // is none.
                string name = lcu.PhysicalCashUnit.Name;
                LogicalCashUnits.Add(new LogicalCashUnit(lcu, PhysicalCashUnits.Find(x => x.Name == name)));
            }
        }

        public int TransportCount { get; set; }
        public List<LogicalCashUnit> LogicalCashUnits { get; set; }
        public List<PhysicalCashUnit> PhysicalCashUnits { get; set; }

        /// <summary>
        /// Writes the units into ptr as an XfsCashUnit, each logical unit pointing at its physical unit
        /// inside the same buffer.
        /// </summary>
        internal void ToUnmanagedStruct(IntPtr ptr)
        {
            var cashUnit = new XfsCashUnit();
            cashUnit.TransportCount = (uint)TransportCount;
            // Fixed capacities of the native lists: 10 physical and 83 logical units; more units
            // than that overflow the arrays.
            cashUnit.PhysicalCashUnitList.MaxSize = 10;
            cashUnit.PhysicalCashUnitList.Size = (uint)PhysicalCashUnits.Count;
            cashUnit.PhysicalCashUnitList.Items = new XfsPhysicalCashUnit[10];
            for (int i = 0; i < PhysicalCashUnits.Count; i++)
                cashUnit.PhysicalCashUnitList.Items[i] = PhysicalCashUnits[i].ToStruct();

            // Address of the first physical unit inside the destination buffer: the list field's
            // offset plus the offset of its Items array. Unit i lies i * pcuSize beyond it, so
            // index 2 with a size S gives pcuItems + 2S.
            IntPtr pcuItems = ptr + (int)Marshal.OffsetOf(typeof(XfsCashUnit), "PhysicalCashUnitList") + (int)Marshal.OffsetOf(typeof(PhysicalCashUnitList), "Items");
            int pcuSize = Marshal.SizeOf(typeof(XfsPhysicalCashUnit));
            cashUnit.LogicalCashUnitList.MaxSize = 83;
            cashUnit.LogicalCashUnitList.Size = (uint)LogicalCashUnits.Count;
            cashUnit.LogicalCashUnitList.Items = new XfsLogicalCashUnit[83];
            for (int i = 0; i < LogicalCashUnits.Count; i++)
            {
                int index = IndexOfPhysical(LogicalCashUnits[i].PhysicalCashUnit);
                // A logical unit whose physical unit is not in the list gets a null pointer.
                cashUnit.LogicalCashUnitList.Items[i] = LogicalCashUnits[i].ToStruct(index < 0 ? IntPtr.Zero : pcuItems + index * pcuSize);
            }

            // false: nothing earlier in the buffer is freed first; the pointers written stay valid
            // only while the buffer at ptr lives.
            Marshal.StructureToPtr(cashUnit, ptr, false);
        }

        // The unit itself, or else the one of the same name (a list entry may have been replaced).
        private int IndexOfPhysical(PhysicalCashUnit pcu)
        {
            // A match by reference comes first; a null unit then keeps -1 and skips the name
            // lookup.
            int index = PhysicalCashUnits.IndexOf(pcu);
            return (index >= 0 || pcu == null) ? index : PhysicalCashUnits.FindIndex(x => x.Name == pcu.Name);
        }

        /// <summary>
        /// Deep copy: each copied logical unit is linked to the copy of its physical unit.
        /// </summary>
        public object Clone()
        {
            // MemberwiseClone copies TransportCount; both lists are then replaced with copies.
            var clone = (CashUnit)MemberwiseClone();
            clone.PhysicalCashUnits = PhysicalCashUnits.Select(x => (PhysicalCashUnit)x.Clone()).ToList();
            clone.LogicalCashUnits = LogicalCashUnits.Select(x =>
            {
                var lcu = (LogicalCashUnit)x.Clone();
                // The index is looked up in this object's list and reused in the clone's list,
                // which keeps the same order because both are built by Select.
                int index = IndexOfPhysical(x.PhysicalCashUnit);
                lcu.PhysicalCashUnit = index < 0 ? null : clone.PhysicalCashUnits[index];
                return lcu;
            }).ToList();
            return clone;
        }
    }
}
