/*
 * Holds the status a device reports: an overall DeviceStatusCode, a list of parts that have
 * something to report, and descriptive classes for modules, identification, features and firmware.
 * DevicePartList guards its list with a lock, so drivers can add and remove parts while callers
 * read. Enumeration walks a copy taken under the lock, so later changes don't disturb a loop
 * already running. DeviceStatus.ToString prints each part as its prefixed code followed by its
 * status.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BRITEVEX.dotnet.device
{
    public class DeviceStatus
    {
        public DeviceStatusCode Status { get; set; }

        /// <summary>Parts of the device currently reported (in error, warning, ...).</summary>
        public DevicePartList DevicePartStatusList { get; } = new DevicePartList();

        /// <summary>
        /// For example, "Fault [COIN_JAM:ERROR,NA_DOOR:OPEN]"; with no parts the brackets are
        /// empty.
        /// </summary>
        public override string ToString() => string.Format("{0} [{1}]", Status, string.Join(",", DevicePartStatusList.Select(x => x.ToString() + ":" + x.Status)));
    }

    /// <summary>Thread-safe list of device parts; one entry per part code and cash-unit type.</summary>
    public class DevicePartList : IEnumerable<DevicePart>
    {
        private readonly List<DevicePart> _parts = new List<DevicePart>();

        /// <summary>Adds the part, replacing the one with the same code and cash-unit type.</summary>
        public void Add(DevicePart part)
        {
            lock (_parts)
            {
                // The old entry is removed before the new one is added, so a replaced part moves
                // to the end of the order. Codes are compared exactly (ordinal, case-sensitive),
                // and the type is compared by value, so Change and Banknote count as the same
                // type.
                _parts.RemoveAll(x => x.Code == part.Code && x.CashUnitType == part.CashUnitType);
                _parts.Add(part);
            }
        }

        public bool Remove(string code, CashUnitType cashUnitType)
        {
            // Returns true only if at least one entry matched, so a second identical call returns
            // false.
            lock (_parts) return _parts.RemoveAll(x => x.Code == code && x.CashUnitType == cashUnitType) > 0;
        }

        public void RemoveAllCashType(CashUnitType cashUnitType)
        {
            // Matches by value: removing Change also removes Banknote entries, but leaves Bill and
            // Note entries.
            lock (_parts) _parts.RemoveAll(x => x.CashUnitType == cashUnitType);
        }

        public IEnumerator<DevicePart> GetEnumerator()
        {
            // Copies the list under the lock, so the caller iterates the copy without holding the
            // lock.
            lock (_parts) return _parts.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DevicePart
    {
        /// <summary>
        /// Sets PartType to None, and InError is taken as given.
        /// </summary>
        public DevicePart(string code, string status, bool inError, CashUnitType cashUnitType, string module = "")
        {
            Code = code;
            Status = status;
            InError = inError;
            CashUnitType = cashUnitType;
            Module = module;
            PartType = DevicePartType.None;
        }

        /// <summary>A part reported with a severity: it is in error unless the type is None or UnknownPart.</summary>
        public DevicePart(DevicePartType partType, string code, string status, CashUnitType cashUnitType, string module, object extra = null)
            : this(code, status, partType != DevicePartType.None && partType != DevicePartType.UnknownPart, cashUnitType, module)
        {
            // The chained constructor has already set PartType to None, so it is overwritten here.
            PartType = partType;
            Extra = extra;
        }

        public string Code { get; }
        public string Status { get; }
        public bool InError { get; }
        public CashUnitType CashUnitType { get; }
        public string Module { get; }
        public DevicePartType PartType { get; }
        public object Extra { get; }

        /// <summary>The code prefixed by the kind of unit: COIN_, NOTE_ or NA_.</summary>
        public override string ToString()
        {
            string prefix;
            // COIN gives "COIN"; Note, Change/Banknote and Bill give "NOTE"; NA and any other
            // value give "NA". For example, code "JAM" with Banknote prints "NOTE_JAM".
            switch (CashUnitType)
            {
                case CashUnitType.COIN: prefix = "COIN"; break;
                case CashUnitType.Note:
                case CashUnitType.Change:
                case CashUnitType.Bill: prefix = "NOTE"; break;
                default: prefix = "NA"; break;
            }
            return prefix + "_" + Code;
        }
    }

    public class Status
    {
        public Status() { }
        public Status(int code, OperationalStatus operationalStatus)
        {
            Code = code;
            OperationalStatus = operationalStatus;
        }

        public int Code { get; set; }
        public OperationalStatus OperationalStatus { get; set; }
    }

    public class Module
    {
        public CashType CashType { get; set; }
        public int Capability { get; set; }
        public string PCUName { get; set; }
        public CashUnitKind Kind { get; set; }
        public CashUnitType Type { get; set; }
        public Identification Identification { get; set; }
        public Status Status { get; set; }
        public Threshold Threshold { get; set; }
    }

    public class Identification
    {
        public Identification() { }
        public Identification(string type, string serial)
        {
            Type = type;
            Serial = serial;
        }

        public string Type { get; set; }
        public string Serial { get; set; }
    }

    public class DeviceFeature
    {
        public enum FeautureType
        {
            CashAcceptor,
            Recycling,
            FAST_COUNTER_RESET,
        }

        public FeautureType Capability { get; set; }
    }

    public class DeviceFirmware
    {
        public DeviceFirmware() { }
        public DeviceFirmware(string name, string version, CashUnitType cashUnitType)
        {
            Name = name;
            Version = version;
            CashUnitType = cashUnitType;
        }

        public string Name { get; set; }
        public string Version { get; set; }
        public CashUnitType CashUnitType { get; set; }
    }
}
