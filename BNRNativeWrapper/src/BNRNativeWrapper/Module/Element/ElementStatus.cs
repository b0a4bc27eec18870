/*
 * Turns the raw per-element records of a module status into ElementStatus objects, choosing the
 * subclass from the class field packed into each record's first four bytes. Read takes the first
 * count raw items and passes each one to Create. Create pads or cuts the item to a 20-byte buffer,
 * pins that buffer, and marshals it as the struct that the class selects. Each returned object is
 * built from a managed copy, so nothing keeps a reference to the pinned buffer once Create frees
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace BNRNativeWrapper.Module.Element
{
    /// <summary>
    /// Status of one element of a module. ErrorCode stays null for elements that report none.
    /// </summary>
    public class ElementStatus
    {
        public uint Id { get; set; }
        public OperationalStatus OperationalStatus { get; set; }
        /// <summary>
        /// Create itself sets this only in the detector and spine interface diverter cases; the
        /// default case leaves it null.
        /// </summary>
        public object FunctionalStatus { get; set; }
        /// <summary>
        /// Create itself sets this only in the spine interface diverter case.
        /// </summary>
        public object ErrorCode { get; set; }

        /// <summary>
        /// The first count of the raw items, each read as the element its id names.
        /// </summary>
        internal static List<ElementStatus> Read(uint count, IEnumerable<byte[]> items)
        {
            // Take yields fewer than count when the items run out, so a count above the item count
            // gives one entry per item. Create runs lazily for each item, and ToList forces every
            // call before the list is returned.
            return items.Take((int)count).Select(Create).ToList();
        }

        /// <summary>
        /// Never returns null: each class either has its own case or falls to the default, and each
        /// branch returns.
        /// </summary>
        private static ElementStatus Create(byte[] item)
        {
            // Items are 16 or 20 bytes; the largest element record is 20.
            byte[] data = new byte[20];
            // A shorter item leaves the tail zero, so a 16-byte item read as a 20-byte struct sees
            // zeros in its last four bytes. Anything past 20 bytes is dropped.
            Array.Copy(item, data, Math.Min(item.Length, data.Length));
            // Pinning keeps the buffer from moving while PtrToStructure reads it through the raw
            // address.
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                IntPtr ptr = handle.AddrOfPinnedObject();
                // The class type is the upper 16 bits of the first word, which BitConverter reads
                // in the machine's byte order. For example, a word of 0x00120345 selects class
                // 0x12.
                switch ((ClassType)(BitConverter.ToUInt32(data, 0) >> 16))
                {
                    case ClassType.CT_BASIC_MOTOR:
                    case ClassType.CT_MOTOR_PROXY:
                        return new MotorStatus(Marshal.PtrToStructure<MotorStatusStruct>(ptr));
                    case ClassType.CT_BUNDLER_DIV_SYSTEM:
                        return new BundlerDivSystemStatus(Marshal.PtrToStructure<BundlerDivSystemStatusStruct>(ptr));
                    case ClassType.CT_DIVERTER_PROXY:
                        return new SpineDiverterStatus(Marshal.PtrToStructure<DiverterStatusStruct>(ptr));
                    case ClassType.CT_RECOGNITION_SENSOR:
                        return new RecognitionSensorStatus(Marshal.PtrToStructure<RecognitionSensorStatusStruct>(ptr));
                    case ClassType.CT_POSITIONER:
                        return new PositionerStatus(Marshal.PtrToStructure<PositionerStatusStruct>(ptr));
                    case ClassType.CT_STACKER:
                        return new StackerStatus(Marshal.PtrToStructure<StackerStatusStruct>(ptr));
                    case ClassType.CT_TAPE_POSITION_PROXY:
                        return new TapePositionStatus(Marshal.PtrToStructure<TapePositionStatusStruct>(ptr));
                    case ClassType.CT_COVER:
                        return new CoverStatus(Marshal.PtrToStructure<CoverStatusStruct>(ptr));
                    case ClassType.CT_PRESSURE_PLATE_PROXY:
                        return new PressurePlateStatus(Marshal.PtrToStructure<PressurePlateStatusStruct>(ptr));
                    case ClassType.CT_FLAP:
                    case ClassType.CT_BASIC_FLAP:
                        return new FlapStatus(Marshal.PtrToStructure<FlapStatusStruct>(ptr));
                    case ClassType.CT_CASHBOX_STACK_HEIGHT:
                        return new CashboxStackHeightStatus(Marshal.PtrToStructure<CashboxStackHeightStatusStruct>(ptr));
                    case ClassType.CT_DETECTOR:
                        var sensor = Marshal.PtrToStructure<SensorStatusStruct>(ptr);
                        return new ElementStatus() { Id = sensor.Id, OperationalStatus = sensor.OperationalStatus, FunctionalStatus = sensor.FunctionalStatus };
                    case ClassType.CT_SPINE_INTERFACE_DIVERTER:
                        var diverter = Marshal.PtrToStructure<SpineInterfaceDiverterStatusStruct>(ptr);
                        return new ElementStatus() { Id = diverter.Id, OperationalStatus = diverter.OperationalStatus, FunctionalStatus = diverter.FunctionalStatus, ErrorCode = diverter.ErrorCode };
                    // A class without its own case keeps only the id and the operational status.
                    default:
                        var element = Marshal.PtrToStructure<ElementStatusStruct>(ptr);
                        return new ElementStatus() { Id = element.Id, OperationalStatus = element.OperationalStatus };
                }
            }
            finally
            {
                // Freeing in finally releases the pin even when marshaling throws. PtrToStructure
                // has already copied the data, so the returned objects do not depend on the
                // buffer.
                handle.Free();
            }
        }
    }
}
