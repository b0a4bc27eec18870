/*
 * Copies native status buffers into managed objects. Status marshals an XfsCdrStatus once in its
 * constructor and keeps the fields in read-only properties. SystemStatusDetail walks an overview
 * struct and builds one overview object per entry through ModuleStatusOverviewBaseClass.Create.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BNRNativeWrapper.Module;

namespace BNRNativeWrapper
{
    /// <summary>
    /// Device status, read from the native XfsCdrStatus while its buffer is alive.
    /// </summary>
    public class Status
    {
        internal Status(IntPtr data)
        {
            var status = (XfsCdrStatus)Marshal.PtrToStructure(data, typeof(XfsCdrStatus));
            DeviceStatus = status.DeviceStatus;
            DispenserStatus = status.DispenserStatus;
            IntermediateStackerStatus = status.IntermediateStackerStatus;
            // The cast keeps any numeric value, even one that SafeDoorType does not name.
            SafeDoorStatus = (SafeDoorType)status.SafeDoorStatus;
            ShutterStatus = status.ShutterStatus;
            TransportStatus = status.TransportStatus;
            PositionStatusList = status.PositionStatusList;
        }

        public DeviceStatus DeviceStatus { get; private set; }
        public DispenserStatus DispenserStatus { get; private set; }
        public IntermediateStackerStatus IntermediateStackerStatus { get; private set; }
        public SafeDoorType SafeDoorStatus { get; private set; }
        public ShutterStatus ShutterStatus { get; private set; }
        public TransportStatus TransportStatus { get; private set; }
        public PositionStatus[] PositionStatusList { get; private set; }
    }

    public class PositionStatus
    {
        /// <summary>
        /// Copies the three fields of the global-namespace PositionStatus into this class of the
        /// same name.
        /// </summary>
        internal PositionStatus(global::PositionStatus status)
        {
            Position = status.Position;
            ContentStatus = status.ContentStatus;
            ShutterStatus = status.ShutterStatus;
        }

        public DevicePosition Position { get; private set; }
        public DeviceContentStatus ContentStatus { get; private set; }
        public ShutterStatus ShutterStatus { get; private set; }
    }

    /// <summary>
    /// One status overview per module, each of the class that matches the module's id.
    /// </summary>
    public class SystemStatusDetail
    {
        /// <summary>
        /// A public mutable list that only the constructor fills; the tests find entries in it by
        /// module id.
        /// </summary>
        public List<ModuleStatusOverviewBaseClass> item = new List<ModuleStatusOverviewBaseClass>();

        internal SystemStatusDetail(IntPtr data)
        {
            var overview = (SystemStatusOverviewStruct)Marshal.PtrToStructure(data, typeof(SystemStatusOverviewStruct));
            // Reads only the first size entries and keeps their order, so item[i] matches entry i
            // of the native overview.
            for (int i = 0; i < overview.size; i++)
                item.Add(ModuleStatusOverviewBaseClass.Create(overview.items[i].data));
        }
    }
}
