/*
 * Provides extension helpers and data holders for a note-handling device. The helpers build bit
 * masks from per-channel NoteData lists, look up channel and note value in either direction,
 * decode little-endian status words and test their flags, and convert between structs and raw
 * bytes through unmanaged memory. NoteData carries per-denomination settings and levels, NoteTable
 * unpacks a fixed-layout raw record, and RejectObject pairs a reject code with text.
 */
using SCRLib.classes;
using BRITEVEX.dotnet.device;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace SCRLib
{
    #region Omnibus Classes Extension Methods

    public static class Helpers
    {
        private const UInt32 STANDARD_STATUS_TRIGGER_MASK_BITS = 0x01457D00u;

        public static List<T> GetClone<T>(this List<T> source)
        {
            // GetRange makes a new list that holds the same NoteData objects, so an edit to an
            // item shows in both lists; NoteData.Clone gives separate items.
            return source.GetRange(0, source.Count);
        }

        public static byte GetRecyclerEnablesMask(this List<NoteData> noteData)
        {
            byte result = 0x00;

            // Channels 1 to 8 each set one bit; for example, channels 1 and 3 recycling give 0x05.
            // The iteration order does not change the result.
            foreach (var item in noteData.OrderBy(x => x.Channel))
            {
                // channel 1 maps to bit 0
                result |= (byte)((item.IsRecycling ? 1 : 0) << (item.Channel - 1));
            }
            return result;
        }

        public static byte GetInhibitMask(this List<NoteData> noteData)
        {
            byte result = 0x00;

            // Uses the same bit layout as the recycler mask, with IsInhibit deciding each bit.
            foreach (var item in noteData.OrderBy(x => x.Channel))
            {
                // channel 1 maps to bit 0
                result |= (byte)((item.IsInhibit? 1 : 0) << (item.Channel - 1));
            }
            return result;
        }

        public static byte GetEnabledMask(this OmnibusHeader header)
        {
            return header.Data0;
        }

        public static int GetIndex(this List<NoteData> notedata, int amount)
        {
            // Find returns the first match, so when two notes share a value the earlier one in the
            // list wins. When nothing matches, Find yields null and reading Channel throws
            // NullReferenceException.
            return notedata.Find(x => x.Value == amount).Channel;
        }

        public static int GetDenomination(this List<NoteData> notedata, int index)
        {
            // The same lookup in the other direction, with the same first-match and no-match
            // behaviour.
            return notedata.Find(x => x.Channel == index).Value;
        }

        public static bool HasStatus(this UInt32 status, StatusFlags flag)
        {
            return (status & (UInt32)flag) != 0;
        }

        public static bool IsOutOfOrder(this UInt32 status)
        {
            // Out of order means the low byte of the status word is zero, whatever the higher bits
            // hold.
            return (status & 0xff) == 0;
        }

        public static UInt32 GetStatus(this byte[] data)
        {
            // Little-endian: bytes 00 10 00 00 give 0x1000. data needs at least four bytes.
            return (uint)(data[0] | (data[1] << 8) | (data[2] << 16) | (data[3] << 24));
        }

        public static UInt32 GetRecyclerStatus(this byte[] data)
        {
            // Byte 0 is skipped, and bytes 1 and 2 form a little-endian 16-bit value.
            return (uint)(data[1] | (data[2] << 8));
        }

        public static bool DeviceInError(this UInt32 status)
        {
            // XOR with 0x1000 inverts bit 12, which lies inside the mask, so that bit counts as an
            // error when it is clear rather than set. Status 0x1000 alone gives 0 and no error,
            // while status 0 gives 0x1000 and an error.
            UInt32 filteredStatus = (status ^ 0x1000u) & STANDARD_STATUS_TRIGGER_MASK_BITS;
            return filteredStatus != 0;
        }

        public static bool DeviceIsIdling(this UInt32 status)
        {
            // Idling requires no error, IDLING set and DISABLED clear.
            return !DeviceInError(status) &&
                    status.HasStatus(StatusFlags.IDLING) &&
                    !status.HasStatus(StatusFlags.DISABLED);
        }

        public static byte[] StructureToByteArray(object obj)
        {
            // The array takes the marshaled size of obj, so its bytes follow the marshaled layout.
            int len = Marshal.SizeOf(obj);
            byte[] arr = new byte[len];
            IntPtr ptr = Marshal.AllocHGlobal(len);
            // The buffer was just allocated uninitialized, so the marshaler must not clean up its
            // prior contents.
            Marshal.StructureToPtr(obj, ptr, false);
            Marshal.Copy(ptr, arr, 0, len);
            Marshal.FreeHGlobal(ptr);
            return arr;
        }

        public static T ByteArrayToStructure<T>(byte[] bytes)
        {
            int size = Marshal.SizeOf(typeof(T));
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                // bytes must hold at least SizeOf(T) bytes, or Marshal.Copy throws; the unmanaged
                // buffer is freed either way.
                Marshal.Copy(bytes, 0, ptr, size);
                return (T)Marshal.PtrToStructure(ptr, typeof(T));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }

    #endregion Omnibus Classes Extension Methods

    #region Additional Classes

    public class CustomerConfigurationOption
    {
        public byte Data;
        public bool OnlyOnFistRunSetup;
    }

    public class NoteData : ICloneable
    {
        public int Cashbox;
        public int Channel;
        public bool IsInhibit;
        public int FloatLevel;
        public int Level;
        private int _maxLevel;

        public int MaxLevel
        {
            // A non-recycling note reports 0, yet the setter still stores the value, so it
            // reappears once IsRecycling is set.
            get => IsRecycling ? _maxLevel : 0;
            set => _maxLevel = value;
        }

        public int Full;
        public int Value;
        public CashUnitKind Route;
        public bool IsRecycling;

        // Additional data for denominations with same value
        public string ISOCode;

        public NoteData()
        {
            Cashbox = 0;
            Channel = 0;
            IsInhibit = false;
            FloatLevel = 0;
            Level = 0;
            MaxLevel = 0;
            Value = 0;
            Route = CashUnitKind.CASHUNIT_RECYCLE;
            Full = 0;
            IsRecycling = false;
            ISOCode = "";
        }

        public object Clone()
        {
            // Fields are copied one by one. MaxLevel goes through its getter, so a clone of a
            // non-recycling note stores 0 instead of the hidden value.
            return new NoteData
            {
                Channel = Channel,
                FloatLevel = FloatLevel,
                IsInhibit = IsInhibit,
                Level = Level,
                MaxLevel = MaxLevel,
                IsRecycling = IsRecycling,
                Value = Value,
                Cashbox = Cashbox,
                ISOCode = ISOCode,
                Route = Route,
                Full = Full,
            };
        }
    }

    public class NoteTable
    {
        public bool RecyclerEnabled;
        public bool RecyclerFull;
        public bool RecyclerEmpty;
        public int CurrentFillCount;
        public int CurrentCapacity;
        public int Index;
        public string ISOCode;
        public string BaseValue;
        public string Sign;
        public string Exponent;

        /// <summary>
        /// raw needs at least 14 bytes: flags in byte 0, counts in bytes 2 to 4, then fixed-width
        /// ASCII fields at 5-7, 8-10, 11 and 12-13. Byte 1 is not read.
        /// </summary>
        public NoteTable(byte[] raw)
        {
            RecyclerEnabled = (raw[0] & 0x01) != 0;
            RecyclerFull = (raw[0] & 0x02) != 0;
            RecyclerEmpty = (raw[0] & 0x04) != 0;

            CurrentFillCount = raw[2];
            CurrentCapacity = raw[3];
            Index = raw[4];

            // Trailing NUL padding is trimmed from each text field, so a shorter code padded with
            // zero bytes keeps only its characters.
            ISOCode = System.Text.Encoding.ASCII.GetString(raw, 5, 3).TrimEnd('\0');
            BaseValue = System.Text.Encoding.ASCII.GetString(raw, 8, 3).TrimEnd('\0');
            Sign = System.Text.Encoding.ASCII.GetString(raw, 11, 1).TrimEnd('\0');
            Exponent = System.Text.Encoding.ASCII.GetString(raw, 12, 2).TrimEnd('\0');
        }
    }

    public class RejectObject
    {
        public RejectCodes rejectCode;
        public string value;

        public RejectObject()
        {
            rejectCode = RejectCodes.NONE;
            value = "";
        }

        /// <summary>
        /// Unlike the parameterless constructor, leaving out textValue sets value to null rather
        /// than an empty string.
        /// </summary>
        public RejectObject(RejectCodes code, string textValue = null)
        {
            rejectCode = code;
            value = textValue;
        }
    }

    #endregion Additional Classes
}
