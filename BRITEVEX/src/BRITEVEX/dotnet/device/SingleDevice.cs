/*
 * Defines the abstract base class that every device driver derives from. It lists the operations a
 * driver must implement, and optional ones that throw NotSupportedException unless the driver
 * overrides them. It also adds convenience overloads that fill in defaults and pass the call on to
 * the abstract members. A driver raises the four public events through the protected On...
 * methods; each one does nothing when no handler is attached, and otherwise runs the handlers on
 * the calling thread.
 */
using System;
using System.Linq;
using BRITEVEX.dotnet.device.Configuration;

namespace BRITEVEX.dotnet.device
{
    /// <summary>Root of every cash device.</summary>
    public abstract class Device
    {
    }

    /// <summary>One cash device (coin system, bill or note recycler) driven by its own driver.</summary>
    public abstract class SingleDevice : Device
    {
        /// <summary>
        /// Starts filled in, so Settings never returns null, even before anything is assigned.
        /// </summary>
        private DeviceSettings _settings = new DeviceSettings();

        public event CashOccured CashOccuredEvent;
        public event IntermediateOccured IntermediateOccuredEvent;
        public event OperationCompleted OperationCompletedEvent;
        public event StatusOccured StatusOccuredEvent;

        public abstract CashUnit[] CashUnits { get; }
        public abstract DeviceStatus DeviceStatus { get; }
        public abstract Identification Identification { get; }
        public abstract bool IsOpened { get; }
        public abstract DeviceFeature[] DeviceFeatureList { get; }

        /// <summary>
        /// A new empty array on each read unless the driver overrides it.
        /// </summary>
        public virtual Module[] Modules => new Module[0];

        /// <summary>The device's settings; never null.</summary>
        public virtual DeviceSettings Settings
        {
            get { return _settings; }
            set { _settings = value ?? new DeviceSettings(); }
        }

        public abstract void Open();
        public abstract void Close();
        public abstract void Cancel();
        public abstract void CashIn(CashInMode cashInMode = CashInMode.CashInEnd);
        public abstract void CashInStart();
        public abstract void CashInEnd();
        /// <summary>
        /// CashInRollback, Denominate by amount and SetLoaderCashType are optional: they throw
        /// NotSupportedException unless overridden.
        /// </summary>
        public virtual void CashInRollback() => throw new NotSupportedException();
        public abstract void CounterReset(CashType[] denominations);
        public virtual void Denominate(int amount, string currency, out int notDispensable) => throw new NotSupportedException();
        public abstract void Denominate(CashCount[] toDispense, out CashCount[] notDispensable);
        public abstract void Dispense(int amount, string currency, out int notDispensed);
        public abstract void Dispense(int amount, string currency, bool force, out int notDispensed);
        public abstract void Dispense(CashCount[] toDispense, out CashCount[] notDispensed);
        public abstract void Empty(bool toFloat, CashType[] denominations);
        public abstract void Park();
        public abstract void Reset();
        public abstract void SetDenominationRoute(CashRoute[] denominationsRoute);
        public abstract void SetDenominationMinLevel(CashLevel[] denominationsLevel);
        public abstract void SetDenominationMaxLevel(CashLevel[] denominationsLevel);
        public virtual void SetLoaderCashType(int loaderCashType) => throw new NotSupportedException();
        public abstract DeviceFirmware[] GetFirmwareList();

        /// <summary>Empties every denomination completely.</summary>
        public void Empty() => Empty(false);

        public void Empty(bool toFloat) => Empty(toFloat, null);

        /// <summary>Resets the counters of every denomination.</summary>
        public void CounterReset() => CounterReset(null);

        /// <summary>
        /// The ref value passed in is never read; the out call overwrites it. The currency comes
        /// from DefaultCurrency.
        /// </summary>
        public void Dispense(int amount, ref int notDispensed) => Dispense(amount, DefaultCurrency, out notDispensed);

        public void Dispense(int amount, bool force, ref int notDispensed) => Dispense(amount, DefaultCurrency, force, out notDispensed);

        /// <summary>Currency of the first cash unit, else EUR.</summary>
        private string DefaultCurrency
        {
            get
            {
                // Takes the first unit that is non-null and has a non-empty currency code. For
                // example, [null, unit with no Currency, CHF unit] yields "CHF"; a null CashUnits,
                // or no such unit, falls back to "EUR".
                var unit = CashUnits?.FirstOrDefault(x => x != null && x.Currency != null && !string.IsNullOrEmpty(x.Currency.CurrencyCode));
                return unit != null ? unit.Currency.CurrencyCode : "EUR";
            }
        }

        /// <summary>
        /// ?.Invoke skips the call when no handler is subscribed; handlers run synchronously on the
        /// thread that raised the event.
        /// </summary>
        protected void OnCashOccuredEvent(CashOrder cashOrder, CashUnitType cashUnitType) => CashOccuredEvent?.Invoke(cashOrder, cashUnitType);

        protected void OnIntermediateOccuredEvent(OperationEventArgs e, CashUnitType cashUnitType) => IntermediateOccuredEvent?.Invoke(e, cashUnitType);

        protected void OnOperationCompletedEvent(OperationEventArgs e, CashUnitType cashUnitType) => OperationCompletedEvent?.Invoke(e, cashUnitType);

        protected void OnStatusOccuredEvent(StatusChangedEventArgs e, CashUnitType cashUnitType) => StatusOccuredEvent?.Invoke(e, cashUnitType);
    }
}
