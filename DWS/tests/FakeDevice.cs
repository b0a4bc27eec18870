/*
 * A SingleDevice for the DWS tests. It exposes one fixed EUR coin unit, the identification
 * "NA"/"FAKE1", no features, and whatever status the test last assigned. Open and Reset only
 * record that they ran. RaiseStatus and RaiseCompleted fire the base class events, so tests can
 * push status changes and completed dispenses when they choose. Every cash-handling operation
 * throws NotSupportedException.
 */
using System;
using BRITEVEX.dotnet.device;

namespace DWS.Tests
{
    /// <summary>A device for the device manager: one coin unit, a status the test sets, and completed operations on demand.</summary>
    public class FakeDevice : SingleDevice
    {
        /// <summary>
        /// Set by Open and never cleared, since Close throws.
        /// </summary>
        private bool _opened;
        /// <summary>
        /// Public counter for Reset; the reboot test compares it before and after a command.
        /// </summary>
        public int Resets;
        /// <summary>
        /// RaiseStatus sends whatever this holds at call time, so tests assign it first.
        /// </summary>
        public DeviceStatus Status = new DeviceStatus { Status = DeviceStatusCode.ONLINE };

        /// <summary>
        /// A new array and unit on every read.
        /// </summary>
        public override CashUnit[] CashUnits => new[]
        {
            new CashUnit { Name = "RE7", Type = CashUnitType.COIN, Currency = new Currency("EUR"), Denomination = new Denomination(200, 0, new[] { new DenominationItem(12, 7) }) }
        };
        public override DeviceStatus DeviceStatus => Status;
        public override Identification Identification => new Identification("NA", "FAKE1");
        public override bool IsOpened => _opened;
        public override DeviceFeature[] DeviceFeatureList => new DeviceFeature[0];
        public override void Open() => _opened = true;
        public override void Reset() => Resets++;

        /// <summary>
        /// Both events use id 0 and CashUnitType.NA; RaiseCompleted reports a successful Dispense
        /// of 200.
        /// </summary>
        public void RaiseStatus() => OnStatusOccuredEvent(new StatusChangedEventArgs(0, StatusChanged.DEVICE_STATUS, ErrorCode.SUCCESS, Status), CashUnitType.NA);
        public void RaiseCompleted() => OnOperationCompletedEvent(new OperationEventArgs(0, OperationType.Dispense, IntermediateEvent.None, ErrorCode.SUCCESS, 200), CashUnitType.NA);

        /// <summary>
        /// A call that reaches any of these operations fails with NotSupportedException.
        /// </summary>
        public override void Close() => throw new NotSupportedException();
        public override void Cancel() => throw new NotSupportedException();
        public override void CashIn(CashInMode cashInMode = CashInMode.CashInEnd) => throw new NotSupportedException();
        public override void CashInStart() => throw new NotSupportedException();
        public override void CashInEnd() => throw new NotSupportedException();
        public override void CounterReset(CashType[] denominations) => throw new NotSupportedException();
        public override void Denominate(CashCount[] toDispense, out CashCount[] notDispensable) => throw new NotSupportedException();
        public override void Dispense(int amount, string currency, out int notDispensed) => throw new NotSupportedException();
        public override void Dispense(int amount, string currency, bool force, out int notDispensed) => throw new NotSupportedException();
        public override void Dispense(CashCount[] toDispense, out CashCount[] notDispensed) => throw new NotSupportedException();
        public override void Empty(bool toFloat, CashType[] denominations) => throw new NotSupportedException();
        public override void Park() => throw new NotSupportedException();
        public override void SetDenominationRoute(CashRoute[] denominationsRoute) => throw new NotSupportedException();
        public override void SetDenominationMinLevel(CashLevel[] denominationsLevel) => throw new NotSupportedException();
        public override void SetDenominationMaxLevel(CashLevel[] denominationsLevel) => throw new NotSupportedException();
        public override DeviceFirmware[] GetFirmwareList() => throw new NotSupportedException();
    }
}
