/*
 * Runs a note recycling device through the native wrapper's Bnr object and exposes it as a
 * SingleDevice. The wrapper's commands are asynchronous. Each waiting method resets
 * _autoResetEvent, stores NotUsed in _operationCompletedResult, sends the command and blocks until
 * OperationCompleted_Event records the result and signals. Every waiting command therefore shares
 * one signal and one result slot. Status and cash events update shared state: the taken and
 * retracted totals, the cached cash units and denominations, and the mutable _status. CashUnits,
 * DeviceStatus, the dispense fallback and the level and route setters read that state. Open has to
 * run first, because it fills those caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BNRNativeWrapper;
using BRITEVEX.dotnet.device;
using BNR=BNRNativeWrapper.Constants.bnr_id;
using BnrCashUnit=BNRNativeWrapper.CashUnit.CashUnit;
using LogicalCashUnit=BNRNativeWrapper.CashUnit.LogicalCashUnit;
using PhysicalCashUnit=BNRNativeWrapper.CashUnit.PhysicalCashUnit;
using BnrCashType=BNRNativeWrapper.CashUnit.CashType;
using BnrCashUnitKind=BNRNativeWrapper.CashUnit.CashUnitKind;
using BnrModules=BNRNativeWrapper.Module;
using BnrStatus=BNRNativeWrapper.Status;
using BnrDeviceStatus=BNRNativeWrapper.DeviceStatus;
using BnrStatusChanged=BNRNativeWrapper.StatusChanged;
using DeviceStatus=BRITEVEX.dotnet.device.DeviceStatus;
using StatusChanged=BRITEVEX.dotnet.device.StatusChanged;

namespace IXRIFEN.dotnet.driver
{
    /// <summary>
    /// Every event, module and exception raised here carries _cashUnitType, so receivers can tell
    /// which unit type raised it.
    /// </summary>
    public sealed class Device : SingleDevice, IDisposable
    {
        #region variables
        /// <summary>
        /// Sets the most notes per batch in the CashCount dispense path. A completed operation
        /// whose cash order holds this many notes or more raises BillsError15. Example: 22 notes
        /// are sent as batches of 15 and 7.
        /// </summary>
        private const int MAXIMUM_BILL_WITHDRAWAL = 15;
        /// <summary>
        /// Step used by the amount overload of DenominateThenDispense. The part of an amount not
        /// divisible by it is set aside as not dispensable, so 1750 sets 250 aside and leaves 1500
        /// to dispense.
        /// </summary>
        private const int MINIMUM_DENOMINATION_VALUE = 500;

        /// <summary>
        /// Completion signal shared by every waiting command, and set only by
        /// OperationCompleted_Event. Callers must reset it and store NotUsed before sending a
        /// command. Otherwise a signal or result left by an earlier operation would satisfy the new
        /// wait.
        /// </summary>
        private AutoResetEvent _autoResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set by StatusOccured_Event when a cash order reports bills taken. Present(true) waits on
        /// it together with the completion signal.
        /// </summary>
        private AutoResetEvent _cashAvailabelEvent = new AutoResetEvent(false);
        /// <summary>
        /// Running total of the amounts reported by bill-taken status events. Only Dispense(int,
        /// string, out int) zeroes it, so the batches of the too-many-items fallback keep adding to
        /// the same total.
        /// </summary>
        private int _dispensedAmount = 0;
        /// <summary>
        /// Running total of the amounts reported by bill-retracted status events. Dispense and
        /// Present clear it, and so does a Retract completion that is not a success.
        /// </summary>
        private int _retractAmount = 0;
        
        /// <summary>
        /// Besides tagging events, this decides which DevicePartStatusList entries
        /// DeviceStatusUpdate replaces.
        /// </summary>
        private CashUnitType _cashUnitType;
        /// <summary>
        /// Cached after the first successful read; Open reloads it.
        /// </summary>
        private Identification _identification;
        /// <summary>
        /// One instance for the object's whole life. DeviceStatusUpdate and Park change it in
        /// place, and DeviceStatus hands out this same reference.
        /// </summary>
        private DeviceStatus _status;

        /// <summary>
        /// Last cash order carried by an intermediate or completion event.
        /// </summary>
        private XfsCashOrder _cashOrder;
        private Bnr _device;
        /// <summary>
        /// Result of the most recent completion. Waiters read it right after _autoResetEvent fires,
        /// so it must be written before the signal.
        /// </summary>
        private BnrXfsErrorCode _operationCompletedResult;
        /// <summary>
        /// Cached snapshots behind CashUnits. Open fills them, status events refresh them while the
        /// device is idle, and the configuration methods point them at the clones they edit.
        /// </summary>
        private BnrCashUnit _deviceCashUnits;
        private XfsDenominationInfo[] _deviceDenominations;        

        private bool disposedValue = false;

        /// <summary>
        /// When raised, the next Cancel clears it and sends nothing to the device. CashIn clears it
        /// as well.
        /// </summary>
        private bool BillsError15 = false;
        /// <summary>
        /// Holds 0 or 1. It gates the background reset started by DeviceStatusUpdate, so at most
        /// one such reset runs at a time.
        /// </summary>
        private int _recoveryReset = 0;
        #endregion
        #region constructor
        public Device() : this(CashUnitType.Change, null) { }

        public Device(CashUnitType type, BRITEVEX.dotnet.device.Configuration.DeviceSettings settings)
        {
            _cashUnitType = type;

            Settings = settings;

            // The wrapper object is created here, but only Open opens it.
            _device = new Bnr();
            // These four handlers are the only way asynchronous results reach this class.
            // Completions release waiting commands, and status events update the totals, the
            // caches and _status.
            Bnr.CashOccuredEvent += new BNRNativeWrapper.CashOccured(CashOccured_Event);
            Bnr.IntermediateOccuredEvent += new BNRNativeWrapper.IntermediateOccured(IntermediateOccured_Event);
            Bnr.OperationCompletedEvent += new BNRNativeWrapper.OperationCompleted(OperationCompleted_Event);
            Bnr.StatusOccuredEvent += new BNRNativeWrapper.StatusOccured(StatusOccured_Event);
            // Stays NotOperational until Open, or a status event, runs DeviceStatusUpdate.
            _status = new DeviceStatus() { Status = DeviceStatusCode.NotOperational };
        }

        /// <summary>
        /// Closes the device when the object is collected without Dispose. disposedValue stops a
        /// second close after an explicit Dispose.
        /// </summary>
        ~Device()
        {
            Dispose(true);
        }
        #endregion

        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Close errors are swallowed, so disposal does not throw. disposedValue is set even when
        /// disposing is false, so any later call does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    try
                    {
                        _device.Close();
                    }
                    catch { ; }
                }
            }
            this.disposedValue = true;
        }

        #region properties

        /// <summary>
        /// Returns null until Open or an idle status refresh has filled both caches. Otherwise it
        /// builds a new array from the caches on each read, without querying the device.
        /// </summary>
        public override CashUnit[] CashUnits
        {
            get
            {
                if (_deviceCashUnits == null || _deviceDenominations == null)
                    return null;

                return ReadCashUnit(_deviceCashUnits, _deviceDenominations);
            }
        }

        /// <summary>
        /// Returns the live object, so a caller holding it sees later updates made by status events
        /// and commands.
        /// </summary>
        public override DeviceStatus DeviceStatus
        {
            get
            {
                return _status;
            }
        }

        public override Identification Identification
        {
            get
            {
                // Read lazily from the main module. A failed read returns null without caching
                // anything, so the next access tries again.
                try
                {
                    if (_identification == null)
                        _identification = Helpers.ToType.Helper.ToLanviLinType(_device.MainModule.Identification);

                    return _identification;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Any exception from the status read counts as closed. Each access queries the device.
        /// </summary>
        public override bool IsOpened
        {
            get
            {
                try
                {
                    BnrStatus status = _device.Status;
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// A fixed list holding the single Recycling capability.
        /// </summary>
        public override DeviceFeature[] DeviceFeatureList
        {
            get
            {
                return new DeviceFeature[] { new DeviceFeature() { Capability = DeviceFeature.FeautureType.Recycling } };
            }
        }

        /// <summary>
        /// Maps each hardware module to a Module and pairs loaders and recyclers with a logical
        /// cash unit of the same cash type. Wrapper exceptions are rethrown with the mapped wrapper
        /// code, and any other exception with GenericError.
        /// </summary>
        public override Module[] Modules
        {
            get
            {
                try
                {
                    // Matching runs on a cloned cash unit set and a local list of its logical
                    // units. Matched units are removed from that list as they are used.
                    BnrCashUnit cuClone = (BnrCashUnit)_device.CashUnit.Clone();
                    List<LogicalCashUnit> logicalCashUnits = cuClone.LogicalCashUnits.ToList();
                    BnrModules.Module[] bnrModules = (BnrModules.Module[])_device.Modules.Clone();
                    Module[] modules = new Module[bnrModules.Length];

                    for (int i = 0; i < bnrModules.Length; i++)
                    {
                        BnrModules.Module bnrModule = bnrModules[i];
                        Module module = new Module();

                        try
                        {
                            BnrCashUnitKind cuKind = BnrCashUnitKind.UNKNOWN;

                            // Kind is chosen by exact runtime type. A module of any other type
                            // keeps UNKNOWN and is never paired.
                            if (bnrModule.GetType() == typeof(BnrModules.Loader.Loader))
                                cuKind = BnrCashUnitKind.LOADER;
                            else if (bnrModule.GetType() == typeof(BnrModules.Recycler.Recycler))
                                cuKind = BnrCashUnitKind.RECYCLER;
                            else if (bnrModule.GetType() == typeof(BnrModules.Cashbox.Cashbox))
                                cuKind = BnrCashUnitKind.CASHBOX;

                            if (cuKind == BnrCashUnitKind.LOADER || cuKind == BnrCashUnitKind.RECYCLER)
                            {
                                // Takes the first logical unit of the same kind, value and
                                // currency whose physical unit is unlocked. It is removed
                                // afterwards, so two modules with the same cash type get different
                                // units. A module with no match gets no cash type, capability or
                                // physical unit name.
                                LogicalCashUnit lcu = logicalCashUnits.Where(y => y.CuType == CashUnitInfoType.WFS_INFO_CASH_CU_LOGICAL && y.CuKind == cuKind && y.CashType.Value == bnrModule.CashType.Value && y.CashType.CurrencyCode == bnrModule.CashType.CurrencyCode && !y.PhysicalCashUnit.Locked).FirstOrDefault();

                                if (lcu != null)
                                {
                                    module.CashType = new CashType(lcu.CashType.CurrencyCode, lcu.CashType.Value);
                                    module.Capability = Helpers.ToType.Helper.ToCapability(lcu.PhysicalCashUnit);
                                    module.PCUName = lcu.PhysicalCashUnit.Name;
                                    logicalCashUnits.Remove(lcu);
                                }
                            }

                            // Kind and Type are set even when no unit matched. ExtendedModules
                            // relies on this to find modules left with zero capability.
                            module.Kind = Helpers.ToType.Helper.ToLanviLinType(cuKind);
                            module.Type = _cashUnitType;
                        }
                        catch (Exception)
                        {
                            // A failure during matching only clears the cash type. Identification
                            // and status below are still filled in.
                            module.CashType = null;
                        }

                        BnrModules.Identification identification = bnrModule.Identification;
                        // Spaces in the module description become underscores.
                        module.Identification = new Identification(identification.Description.Replace(' ', '_'), identification.Name);
                        module.Status = new BRITEVEX.dotnet.device.Status(0, Helpers.ToType.Helper.ToLanviLinType(bnrModule.Status.OperationalStatus));
                        modules[i] = module;
                    }

                    return modules;
                }
                catch (BnrXfsException bxe)
                {
                    throw new LanviLinException(Helpers.ToType.Helper.ToLanviLinType(bxe.Code), _cashUnitType, bxe);
                }
                catch (Exception ex)
                {
                    throw new LanviLinException(ErrorCode.GenericError, _cashUnitType, ex);
                }
            }
        }

        /// <summary>
        /// Returns Modules after a second pass over REJECT modules that got no capability. They are
        /// paired by position with recycler logical units whose physical unit is locked, and only
        /// when the two counts are equal. Example: two such modules and two locked recyclers give
        /// each module its partner's capability and name. Two modules and three locked recyclers
        /// leave both modules as they were.
        /// </summary>
        private Module[] ExtendedModules
        {
            get
            {
                Module[] modules = Modules;
                List<Module> unassignedModules = modules.Where(x => x.Capability == 0 && x.Kind == CashUnitKind.REJECT).ToList();

                if (unassignedModules.Count > 0)
                {
                    BnrCashUnit cuClone = (BnrCashUnit)_device.CashUnit.Clone();
                    List<LogicalCashUnit> lockedRecyclers = cuClone.LogicalCashUnits.Where(y => y.CuType == CashUnitInfoType.WFS_INFO_CASH_CU_LOGICAL && y.CuKind == BnrCashUnitKind.RECYCLER && y.PhysicalCashUnit.Locked).ToList();

                    if (unassignedModules.Count == lockedRecyclers.Count)
                    {
                        for (int i = 0; i < unassignedModules.Count; i++)
                        {
                            unassignedModules[i].Capability = Helpers.ToType.Helper.ToCapability(lockedRecyclers[i].PhysicalCashUnit);
                            unassignedModules[i].PCUName = lockedRecyclers[i].PhysicalCashUnit.Name;
                        }
                    }
                }

                return modules;
            }
        }

        /// <summary>
        /// Sums the capability of REJECT modules whose Type is Banknote. Every module's Type is set
        /// to _cashUnitType, so the sum is zero unless this device was built as a Banknote unit.
        /// SetDenominationMaxLevel checks requested totals against it.
        /// </summary>
        private int MaxNumberRecyclingUnit
        {
            get
            {
                Module[] recyclers = ExtendedModules.Where(x => x.Kind == CashUnitKind.REJECT && x.Type == CashUnitType.Banknote).ToArray();
                return recyclers.Select(x => x.Capability).Sum();
            }
        }

        #endregion

        #region subscribed events

        /// <summary>
        /// Forwards the converted cash order, tagged with the unit type.
        /// </summary>
        private void CashOccured_Event(XfsCashOrder xfsCashOrder)
        {
            OnCashOccuredEvent(Helpers.ToType.Helper.ToLanviLinType(xfsCashOrder), _cashUnitType);
        }

        /// <summary>
        /// Passes -1 cast to ErrorCode as the result. Cash order data is converted, any other data
        /// is forwarded unchanged, and the order is also kept in _cashOrder.
        /// </summary>
        private void IntermediateOccured_Event(int processId, OperationId operationId, IntermediateEvents intermediateEvent, object data)
        {
            OnIntermediateOccuredEvent(new OperationEventArgs(processId, Helpers.ToType.Helper.ToLanviLinType(operationId), Helpers.ToType.Helper.ToLanviLinType(intermediateEvent), (ErrorCode)(-1), data == null || !(data is XfsCashOrder) ? data : Helpers.ToType.Helper.ToLanviLinType((XfsCashOrder)data)), _cashUnitType);

            if (data != null && data is XfsCashOrder) _cashOrder = (XfsCashOrder)data;
        }

        // MANAGE OPERATION STATUS
        private void OperationCompleted_Event(int processId, OperationId operationId, BnrXfsErrorCode result, BnrXfsErrorCode extendedResult, object data)
        {
            // Stored first, because a waiter woken by _autoResetEvent reads it at once.
            _operationCompletedResult = result;

            Helpers.Log.Log.WriteLine("INFO - OperationCompleted_Event, operationId: {0}, result: {1}, extendedResult: {2}", operationId, result, extendedResult);

            // Evaluate in more detail for Retract/Reject
            if(operationId == OperationId.Retract)
            {
                // A failed Retract zeroes _retractAmount, so the retracted total counts nothing
                // for that operation.
                if(result == BnrXfsErrorCode.WFS_SUCCESS)
                {
                    Helpers.Log.Log.WriteLine("Retract operation done [amout:{0}]",_retractAmount);
                }
                else
                {
                    Helpers.Log.Log.WriteLine("Retract operation error, probably the user has taken the note [amount:{0}]", _retractAmount);
                    _retractAmount = 0;
                }
            }




            // Check if there is cashOrder in data, in proper case to save values
            if (data != null && data is XfsCashOrder)
            {
                // Kept so the notification below carries the converted order.
                _cashOrder = (XfsCashOrder)data;

                // At MAXIMUM_BILL_WITHDRAWAL notes or more, BillsError15 is raised and the
                // waiter's release is delayed by 800 ms. A null item list skips the check.
                if (_cashOrder.Denomination.Items != null && _cashOrder.Denomination.Items.Sum(x => x.Count) >= MAXIMUM_BILL_WITHDRAWAL)
                {
                    BillsError15 = true;
                    Thread.Sleep(800);
               }
            }

            // The waiter is released only after the Retract bookkeeping, the cash order and the
            // flag above are updated.
            _autoResetEvent.Set();

            // Notify event
            OnOperationCompletedEvent(new OperationEventArgs(processId, Helpers.ToType.Helper.ToLanviLinType(operationId), IntermediateEvent.None, Helpers.ToType.Helper.ToLanviLinType(result), data == null || !(data is XfsCashOrder) ? data : Helpers.ToType.Helper.ToLanviLinType(_cashOrder)), _cashUnitType);

            // Read after the notification. On a hardware error the status handler is called
            // directly, with the device status as its data. That runs the non-cash-order branch,
            // which refreshes the caches and _status.
            BnrStatus status = _device.Status;
            if (status.DeviceStatus == BnrDeviceStatus.HardwareError)
            {
                StatusOccured_Event(BnrStatusChanged.DeviceStatus, result, extendedResult, status.DeviceStatus);
            }
        }
        
        // MANAGE STATUS
        private void StatusOccured_Event(BnrStatusChanged statusChanged, BnrXfsErrorCode result, BnrXfsErrorCode extendedResult, object data)
        {
            // Stays null when the event carries no data, so only the bare notification is
            // forwarded.
            object safeData = null;

            if (data != null)
            {
                if (data is XfsCashOrder)
                {
                    // data XfsCashOrder
                    XfsCashOrder xfsCashOrder = (XfsCashOrder)data;

                    // A bill-taken event adds the order's amount only when it lists items. It
                    // signals _cashAvailabelEvent in either case, which ends the wait in
                    // Present(true).
                    if (statusChanged == BnrStatusChanged.StatusBillTaken)
                    {
                        if (xfsCashOrder.Denomination.Items != null)
                        {
                            _dispensedAmount += xfsCashOrder.Denomination.Amount;
                        }
                         _cashAvailabelEvent.Set();
                    }
                    else if (statusChanged == BnrStatusChanged.StatusBillRetracted)
                    {
                        // Retracted amounts build up here, and Dispense subtracts them from the
                        // taken total.
                        _retractAmount += xfsCashOrder.Denomination.Amount;
                    }

                    safeData = Helpers.ToType.Helper.ToLanviLinType(xfsCashOrder);
                }
                else
                {
                    if (data is BnrCashUnit)
                    {
                        BnrCashUnit cashUnits = (BnrCashUnit)data;

                        // A snapshot is merged only when a cache already exists and both incoming
                        // lists are non-empty. Logical units match by Number and physical units by
                        // Name; incoming entries with no match in the cache are dropped.
                        if (_deviceCashUnits != null && cashUnits != null && cashUnits.LogicalCashUnits != null && cashUnits.PhysicalCashUnits != null && cashUnits.LogicalCashUnits.Count > 0 && cashUnits.PhysicalCashUnits.Count > 0)
                        {
                            foreach (LogicalCashUnit lcu in cashUnits.LogicalCashUnits)
                            {
                                int index = _deviceCashUnits.LogicalCashUnits.FindIndex(x => x.Number == lcu.Number);

                                if (index == -1) continue;

                                _deviceCashUnits.LogicalCashUnits[index] = lcu;
                            }

                            foreach (PhysicalCashUnit pcu in cashUnits.PhysicalCashUnits)
                            {
                                int index = _deviceCashUnits.PhysicalCashUnits.FindIndex(x => x.Name == pcu.Name);

                                if (index == -1) continue;

                                _deviceCashUnits.PhysicalCashUnits[index] = pcu;
                            }
                        }
                    }

                    // Manage information ....
                    try
                    {
                        // While the device is idle, the caches are replaced wholesale from the
                        // device, overriding the merge above. During a transaction the merged
                        // cache is kept.
                        TransactionStatus transactionStatus = _device.TransactionStatus;

                        if (transactionStatus.CurrentTransaction == TransactionType.Idle)
                        {
                            _deviceCashUnits = _device.CashUnit;
                            _deviceDenominations = _device.Denominations;
                        }

                        // The status refresh is skipped while the current operation is 30043.
                        // Failures here are only logged, and the event is still forwarded.
                        if (_deviceCashUnits != null && _deviceDenominations != null && transactionStatus.CurrentOperation != 30043)
                        {
                            DeviceStatusUpdate();
                        }
                    }
                    catch (Exception ex)
                    {
                        Helpers.Log.Log.WriteLine("StatusOverview Exception [{0}]", ex.Message);
                    }

                    // Every non-cash-order event with data forwards the current _status, whether
                    // or not it was refreshed.
                    safeData = _status;
                }
            }

            // Status events carry -1 as their process id.
            OnStatusOccuredEvent(new StatusChangedEventArgs(-1, Helpers.ToType.Helper.ToLanviLinType(statusChanged), Helpers.ToType.Helper.ToLanviLinType(result), safeData), _cashUnitType);
        }
        #endregion
        #region interface methods

        /// <summary>
        /// Either consumes BillsError15 and sends nothing, or sends Cancel. After sending, it waits
        /// up to 100 s only if a transaction is still in progress, and accepts a completion of
        /// CANCELED or SUCCESS. Any other result, or a timeout, throws.
        /// </summary>
        public override void Cancel()
        {
            Helpers.Log.Log.WriteLine("INFO - the CANCEL command of the current asynchronous operation has been sent...");
            if (BillsError15)
            {
                BillsError15 = false;
                Helpers.Log.Log.WriteLine("INFO - the CANCEL command was skipped... detect error 15 notes");
            }
            else
            {
                // Reset before sending, so a signal left by an earlier operation cannot satisfy
                // this wait.
                _autoResetEvent.Reset();
                _operationCompletedResult = BnrXfsErrorCode.NotUsed;

                _device.Cancel();
                // The transaction state is read after Cancel is sent. If the device is already
                // idle, no completion is awaited and the method logs success.
                if (_device.TransactionStatus.CurrentTransaction != TransactionType.Idle)
                {
                    if (!_autoResetEvent.WaitOne(100000) || (_operationCompletedResult != BnrXfsErrorCode.WFS_ERR_CANCELED && _operationCompletedResult != BnrXfsErrorCode.WFS_SUCCESS))
                    {
                        throw new Exception(string.Format("ERROR - the CANCEL command has been aborted due to an error [{0}]", _operationCompletedResult));
                    }
                }

                Helpers.Log.Log.WriteLine("INFO - the CANCEL command has been completed ;)");
            }
        }

        /// <summary>
        /// Starts cash-in and returns without waiting. Its completions and cash events reach only
        /// the event handlers.
        /// </summary>
        public override void CashIn(CashInMode cashInMode = CashInMode.UseExisting)
        {
            Helpers.Log.Log.WriteLine("INFO - the CASHIN process has begun...");

            // A fresh cash-in clears the flag, so the next Cancel is sent normally.
            BillsError15 = false;
            _autoResetEvent.Reset();
            _operationCompletedResult = BnrXfsErrorCode.NotUsed;            
            _device.CashIn(0, null);

            Helpers.Log.Log.WriteLine("INFO - the CASHIN process has been completed ;)");
        }

        /// <summary>
        /// The Cash-In end command will start the counting operation. The function will end when the counting operation ends
        /// </summary>
        public override void CashInEnd()
        {
            Helpers.Log.Log.WriteLine("INFO - the CASHIN_END process has begun...");

            // Atempting to retrieve the process response event
            _autoResetEvent.Reset();
            _operationCompletedResult = BnrXfsErrorCode.NotUsed;

            // Sent only while a transaction is in progress. The 10 s wait only logs a failure or
            // timeout, so callers are not told about it.
            if (_device.TransactionStatus.CurrentTransaction != TransactionType.Idle)
            {
                Helpers.Log.Log.WriteLine("INFO - the CASHIN_END sending to device...");

                _device.CashInEnd();                
               if (!_autoResetEvent.WaitOne(10000) || _operationCompletedResult != BnrXfsErrorCode.WFS_SUCCESS)
                    Helpers.Log.Log.WriteLine("INFO - the CASHIN_END has unsuccessfully executed {0}", _operationCompletedResult);
            }
            else
            {
                Helpers.Log.Log.WriteLine(Fennerex.Components.Diagnostics.LogLevel.Warning, "WARN - the CASHIN_END process has been skipped. No transaction in progress");
            }

            Helpers.Log.Log.WriteLine("INFO - the CASHIN_END process has been completed ;)");
        }

        /// <summary>
        /// Waits up to 100 s and throws on a timeout or on any result other than success.
        /// CashInStart, Park and Empty follow the same pattern.
        /// </summary>
        public override void CashInRollback()
        {
            Helpers.Log.Log.WriteLine("INFO - the CASHIN_ROLLBACK process has begun...");

            _autoResetEvent.Reset();
            _operationCompletedResult = BnrXfsErrorCode.NotUsed;
            _device.CashInRollback();

            if (!_autoResetEvent.WaitOne(100000) || _operationCompletedResult != BnrXfsErrorCode.WFS_SUCCESS)
            {
                throw new Exception(string.Format("ERROR - the CASHIN_ROLLBACK process has been aborted due to an error [{0}]", _operationCompletedResult));
            }

            Helpers.Log.Log.WriteLine("INFO - the CASHIN_ROLLBACK process has been completed ;)");
        }

        public override void CashInStart()
        {
            Helpers.Log.Log.WriteLine("INFO - the CASHIN_START process has begun...");

            _autoResetEvent.Reset();
            _operationCompletedResult = BnrXfsErrorCode.NotUsed;
            _device.CashInStart();

            if (!_autoResetEvent.WaitOne(100000) || _operationCompletedResult != BnrXfsErrorCode.WFS_SUCCESS)
            {
                throw new Exception(string.Format("ERROR - the CASHIN_START process has been aborted due to an error [{0}]", _operationCompletedResult));
            }

            Helpers.Log.Log.WriteLine("INFO - the CASHIN_START process has been completed ;)");
        }

        /// <summary>
        /// Close errors are swallowed. disposedValue is not changed, so a later Dispose closes
        /// again.
        /// </summary>
        public override void Close()
        {
            Helpers.Log.Log.WriteLine("INFO - the CLOSE process has begun...");

            try
            {
                _device.Close();
            }
            catch
            { }
            Helpers.Log.Log.WriteLine("INFO - the CLOSE process has been completed ;)");
        }

        /// <summary>
        /// Zeroes note counts in cashbox units. With null, it collects the cash type of every
        /// cashbox logical unit and calls itself with that list.
        /// </summary>
        public override void CounterReset(CashType[] denominations)
        {
            Helpers.Log.Log.WriteLine("INFO - the COUNTER_RESET process has begun...");

            // The cache is pointed at the clone before editing, so CashUnits shows the edits made
            // here.
            BnrCashUnit cuClone = (BnrCashUnit)_device.CashUnit.Clone();

            _deviceCashUnits = cuClone;

            bool hasChanges = false;

            if (denominations == null)
            {
                // A device with no cashbox logical unit gives an empty list, and the recursive
                // call changes nothing.
                CashType[] denoms = cuClone.LogicalCashUnits.Where(x => x.CuType == CashUnitInfoType.WFS_INFO_CASH_CU_LOGICAL && x.CuKind == BnrCashUnitKind.CASHBOX).Select(x => new CashType(x.CashType.CurrencyCode, x.CashType.Value)).ToArray();

                CounterReset(denoms);
            }
            else
            {
                foreach (CashType denomination in denominations)
                {
                    // Finds the first cashbox logical unit of the type whose physical unit still
                    // holds a count. A type with none is skipped.
                    string pcuName = cuClone.LogicalCashUnits.Where(x => x.CuType == CashUnitInfoType.WFS_INFO_CASH_CU_LOGICAL && x.CuKind == BnrCashUnitKind.CASHBOX && x.CashType.Value == denomination.Value && x.CashType.CurrencyCode == denomination.CurrencyCode && x.PhysicalCashUnit.Count != 0).Select(x => x.PhysicalCashUnit.Name).FirstOrDefault();

                    if (!string.IsNullOrEmpty(pcuName))
                    {
                        // The physical unit and every logical unit on it are zeroed, because
                        // logical units share a physical unit by name.
                        for (int i = 0; i < cuClone.PhysicalCashUnits.Count; i++)
                        {
                            if (cuClone.PhysicalCashUnits[i].Name == pcuName)
                            {
                                if (cuClone.PhysicalCashUnits[i].Count != 0)
                                {
                                    hasChanges = true;
                                    cuClone.PhysicalCashUnits[i].Count = 0;
                                }
                            }
                        }

                        for (int i = 0; i < cuClone.LogicalCashUnits.Count; i++)
                        {
                            if (cuClone.LogicalCashUnits[i].PhysicalCashUnit.Name == pcuName)
                            {
                                if (cuClone.LogicalCashUnits[i].Count != 0)
                                {
                                    hasChanges = true;
                                    cuClone.LogicalCashUnits[i].Count = 0;
                                }
                            }
                        }

                        // hasChanges is not reset between denominations. Once any count has
                        // changed, each later denomination that finds a unit also pushes the
                        // clone.
                        if (hasChanges)
                        {
                            // Count changes use UpdateCashUnit, whereas routing and level changes
                            // use ConfigureCashUnit.
                            _device.UpdateCashUnit(cuClone);
                            _deviceCashUnits = cuClone;
                        }
                    }
                }
            }

            Helpers.Log.Log.WriteLine("INFO - the COUNTER_RESET process has been completed ;)");
        }

        

        /// <summary>
        /// An estimate only; nothing is sent to the device. notDispensable comes from the greedy
        /// pass in evaluateDispense.
        /// </summary>
        public override void Denominate(int amount, string currency, out int notDispensable)
        {
            Helpers.Log.Log.WriteLine("INFO - the DENOMINATE process has begun...");

            DenominateThenDispense(amount, currency, out notDispensable, false);

            Helpers.Log.Log.WriteLine("INFO - the DENOMINATE process has been completed ;)");
        }

        /// <summary>
        /// Also an estimate only. It returns the stock shortfall per denomination and dispenses
        /// nothing.
        /// </summary>
        public override void Denominate(CashCount[] toDispense, out CashCount[] notDispensable)
        {
            Helpers.Log.Log.WriteLine("INFO - the DENOMINATE process has begun...");

            DenominateThenDispense(toDispense, out notDispensable, false);

            Helpers.Log.Log.WriteLine("INFO - the DENOMINATE process has been completed ;)");
        }

        /// <summary>
        /// A missing DISPENSINGMODE key gives SMART_MODE.
        /// </summary>
        private string GetDispensingModeSettings()
        {
            return Settings.MiscSettings.ContainsKey("DISPENSINGMODE") ? Settings.MiscSettings["DISPENSINGMODE"] : "SMART_MODE";
        }
        /// <summary>
        /// Matching is exact and case-sensitive. Any other text is logged and handled like
        /// SMART_MODE.
        /// </summary>
        private ChangeAlgorithm GetChangeAlgorithm(string dispensingMode)
        {
            ChangeAlgorithm mode;
            switch (dispensingMode)
            {
                case "SMART_MODE":
                    mode = ChangeAlgorithm.OptimiseMagazinesUse;
                    break;
                case "MIN_BILLS":
                    mode = ChangeAlgorithm.MinimumNotesDispensed;
                    break;
                default:
                    Helpers.Log.Log.WriteLine("INFO - Dispense unknown [mode {0}]", dispensingMode);
                    // self healing
                    mode = ChangeAlgorithm.OptimiseMagazinesUse;
                    break;
            }
            return mode;
        }

        /// <summary>
        /// Dispenses an amount with the device's own change algorithm. This overload never throws:
        /// any exception sets notDispensed to the amount not reported as taken. Too-many-items
        /// falls back to dispensing a computed note list.
        /// </summary>
        public override void Dispense(int amount, string currency, out int notDispensed)
        {
            // notDispensed starts at zero, and the branches below either add to it or overwrite
            // it.
            notDispensed = 0;

            ChangeAlgorithm mode;
            string dispensingMode = GetDispensingModeSettings();
            mode = GetChangeAlgorithm(dispensingMode);


            Helpers.Log.Log.WriteLine("INFO - DISPENSE process has begun [mode: {0} amount:{1}]", dispensingMode, amount);

            try
            {
                // Totals start at zero here. Status events raise them during this call, including
                // those from the fallback batches.
                _dispensedAmount = 0;
                _retractAmount = 0;

                _autoResetEvent.Reset();
                _operationCompletedResult = BnrXfsErrorCode.NotUsed;

                Helpers.Log.Log.WriteLine("INFO - the DENOMINATE Dispensing BNR");
                // The device picks the notes itself with the chosen change algorithm. A timeout
                // leaves NotUsed, which falls into the last branch below.
                _device.Dispense(amount, currency, mode);

                if (!_autoResetEvent.WaitOne(100000) || _operationCompletedResult != BnrXfsErrorCode.WFS_SUCCESS)
                {
                    // For quantity error, try to dispense by denominations
                    if (_operationCompletedResult == BnrXfsErrorCode.WFS_ERR_DISP_TOOMANYITEMS)
                    {
                        // When too many notes are needed for one dispense, the amount is split
                        // into denominations and sent in batches.
                        HandleTooManyBillsError(amount, currency, out notDispensed);
                    }

                    // If some bills have been dispensed and taken ... for note take error
                    else if (_operationCompletedResult == BnrXfsErrorCode.WFS_ERR_DISP_SHUTTERTIMEOUT)
                    {
                        // On a shutter timeout, only what bill-taken events reported counts as
                        // dispensed. Example: 3000 requested with 2000 reported taken leaves 1000
                        // not dispensed.
                        notDispensed += (amount - _dispensedAmount);

                        Helpers.Log.Log.WriteLine("INFO - the DISPENSE process --> total_not_dispensed [{0}] by [{1}]", notDispensed, _operationCompletedResult);
                    }
                    else if (_operationCompletedResult == BnrXfsErrorCode.WFS_ERR_HARDWARE_ERROR)
                    {
                        // The catch below receives this exception and sets notDispensed from the
                        // taken total.
                        throw new Exception(string.Format("ERROR - the DISPENSE process has been aborted due to an error [{0}]", _operationCompletedResult));
                    }
                    else
                    {
                        // Any other failure, or no completion in time, presented nothing.
                        notDispensed = amount;
                    }

                }
                else
                {
                    // Present(true) returns once bills are reported taken, an operation completes,
                    // or 100 s pass.
                    bool presented = Present(true);

                    // Net paid is the taken total minus the retracted total. Example: 5000
                    // requested, 5000 reported taken and 1000 retracted leave 1000 not dispensed.
                    notDispensed += (amount - (_dispensedAmount - _retractAmount));

                    if (presented) 
                    {
                        Helpers.Log.Log.WriteLine("INFO - the DISPENSE:Present() process --> total_not_dispensed [{0}] by [{1}]", notDispensed, _operationCompletedResult);
                    }                    
                }
            }
            catch (Exception ex)
            {
                // Notes already taken, e.g. earlier batches of the too-many-items fallback, stay paid.
                notDispensed = amount - _dispensedAmount;
                Helpers.Log.Log.WriteLine("INFO - the DISPENSE process error {0}", ex.Message);
            }

            Helpers.Log.Log.WriteLine("INFO - the DISPENSE process has been completed ;)");
        }

        /// <summary>
        /// Plans the amount over the current cash units, sends the plan through the batched
        /// CashCount path, and reports the value of the unplanned and undispensed notes. Example:
        /// 200 left unplanned and two 500 notes not dispensed give 1200.
        /// </summary>
        private void HandleTooManyBillsError(int amount, string currency, out int notDispensed)
        {
            Helpers.Log.Log.WriteLine("INFO - the DISPENSE process HandleTooManyBillsError (amount:{0} currency:{1})", amount, currency);
            // CashUnits is null until the caches are filled. The resulting exception reaches the
            // catch in Dispense.
            CashUnit[] cashUnits = (CashUnit[])CashUnits.Clone();
            notDispensed = amount;

            int notDispesableAmount;
            // ToOptimized returns the plan and, separately, the amount it could not cover.
            var dispenseByDenominationList = Helpers.DispenseAlgorithmHelper.DispenseAlgorithmHelper.ToOptimized(cashUnits, amount, currency, out notDispesableAmount);
            Helpers.Log.Log.WriteLine("INFO - HandleTooManyBillsError - dispense by denominations:[{0}], notDipsensable:{1}", Helpers.Serializer.SerializerHelper.ToJSON(Helpers.DispenseAlgorithmHelper.DispenseAlgorithmHelper.ToCashCount(dispenseByDenominationList)),notDispesableAmount);

            CashCount[] notDispensableCashCount;
            // Exceptions from the batched dispense propagate to Dispense(int, string, out int),
            // whose catch keeps notes already taken as paid.
            Dispense(Helpers.DispenseAlgorithmHelper.DispenseAlgorithmHelper.ToCashCount(dispenseByDenominationList).ToArray(), out notDispensableCashCount);
            // The value of each undispensed entry is denomination times count, plus the amount
            // left out of the plan.
            notDispensed = notDispensableCashCount.Sum(x => (x.Denomination.Value*x.Count)) + notDispesableAmount;
            Helpers.Log.Log.WriteLine("INFO - the DISPENSE process HandleTooManyBillsError completed");
        }

        public override void Dispense(int amount, string currency, bool force, out int notDispensed)
        {
            this.Dispense(amount, currency, out notDispensed);
        }

        /// <summary>
        /// Checks stock first. It then runs Denominate, Dispense and Present for each batch of at
        /// most 15 notes. A failed Denominate or Dispense throws, and batches already presented
        /// stay paid out.
        /// </summary>
        public override void Dispense(CashCount[] toDispense, out CashCount[] notDispensed)
        {
            Helpers.Log.Log.WriteLine("INFO - the DISPENSE process has begun...");

            DenominateThenDispense(toDispense, out notDispensed, true);

            Helpers.Log.Log.WriteLine("INFO - the DISPENSE process has been completed ;)");
        }

        /// <summary>
        /// Moves notes out of unlocked recyclers. With null, it collects the cash type of every
        /// unlocked recycler and calls itself with that list.
        /// </summary>
        public override void Empty(bool toFloat, CashType[] denominations)
        {
            Helpers.Log.Log.WriteLine("INFO - the EMPTY process has begun...");

            BnrCashUnit cuClone = (BnrCashUnit)_device.CashUnit.Clone();

            if (denominations == null)
            {
                // Locked recyclers are left out, both here and in the per-type search below.
                CashType[] denoms = cuClone.LogicalCashUnits.Where(x => x.CuType == CashUnitInfoType.WFS_INFO_CASH_CU_LOGICAL && x.CuKind == BnrCashUnitKind.RECYCLER && !x.PhysicalCashUnit.Locked).Select(x => new CashType(x.CashType.CurrencyCode, x.CashType.Value)).ToArray();

                Empty(toFloat, denoms);
            }
            else
            {
                foreach (CashType denomination in denominations)
                {
                    // Uses the first unlocked recycler of the type that holds notes. A type with
                    // no such unit is skipped without error.
                    string pcuName = cuClone.LogicalCashUnits.Where(x => x.CuType == CashUnitInfoType.WFS_INFO_CASH_CU_LOGICAL && x.CuKind == BnrCashUnitKind.RECYCLER && x.CashType.Value == denomination.Value && x.CashType.CurrencyCode == denomination.CurrencyCode && x.Count > 0 && !x.PhysicalCashUnit.Locked).Select(x => x.PhysicalCashUnit.Name).FirstOrDefault();

                    if (!string.IsNullOrEmpty(pcuName))
                    {
                        _autoResetEvent.Reset();
                        _operationCompletedResult = BnrXfsErrorCode.NotUsed;

                        // Emptied by physical unit name, with toFloat passed through.
                        _device.Empty(pcuName, toFloat);

                        // Stops at the first failure. Recyclers already emptied in this call stay
                        // emptied.
                        if (!_autoResetEvent.WaitOne(100000) || _operationCompletedResult != BnrXfsErrorCode.WFS_SUCCESS)
                        {
                            throw new Exception(string.Format("ERROR - the EMPTY process has been aborted due to an error [{0}]", _operationCompletedResult));
                        }
                    }
                }
            }

            Helpers.Log.Log.WriteLine("INFO - the EMPTY process has been completed ;)");
        }

        /// <summary>
        /// Opens the device and brings it to a known idle state. The finally block runs even when
        /// opening throws.
        /// </summary>
        public override void Open()
        {
            Helpers.Log.Log.WriteLine("INFO - the OPEN process has begun...");

            _autoResetEvent.Reset();
            _operationCompletedResult = BnrXfsErrorCode.NotUsed;            

            try
            {
                _device.Open();
            }
            catch (BnrUsbException busbe)
            {
                Helpers.Log.Log.WriteLine("ERROR env - the OPEN process has been aborted due to an error [{0} code {1} : {2}]", busbe.Message, busbe.Code, busbe.ToString());
                // Only USB errors are rewrapped. Other exceptions propagate after the finally
                // block has run.
                throw new Exception(string.Format("ERROR - the OPEN process has been aborted due to an error [{0} code {1}]", busbe.Message, busbe.Code));
            }
            finally
            {
                // Sets the device clock to local time.
                _device.DateTime = DateTime.Now;

                // The transaction state is read once and used for both checks below.
                TransactionStatus transactionStatus = _device.TransactionStatus;

                // A transaction left from before is cancelled without waiting for its completion.
                if (transactionStatus.CurrentTransaction != TransactionType.Idle)
                {
                    Helpers.Log.Log.WriteLine("INFO - Device is in {0} status, cancelling operation.", transactionStatus.CurrentTransaction);
                    _device.Cancel();
                }

                // Cash left at the bezel from before stops being waited on.
                if (transactionStatus.CashAtBezel)
                {
                    Helpers.Log.Log.WriteLine("INFO - Device is presenting cash.");
                    _device.CancelWaitingCashTaken();
                }

                // Loads the caches that CashUnits, the status update and the configuration methods
                // depend on.
                _deviceCashUnits = _device.CashUnit;
                _deviceDenominations = _device.Denominations;
                _identification = Helpers.ToType.Helper.ToLanviLinType(_device.MainModule.Identification);

                DeviceStatusUpdate();

                // Announces the fresh status, with -1 as both process id and error code.
                OnStatusOccuredEvent(new StatusChangedEventArgs(-1, StatusChanged.DeviceStatus, (ErrorCode)(-1), _status), _cashUnitType);

                // Capabilities are checked last, after the device state is known.
                HandleCheckCapabilitiesSet();
            }
            Helpers.Log.Log.WriteLine("INFO - the OPEN process has been completed ;)");
        }

        /// <summary>
        /// Reads the capabilities and, when res is 0 and any of five flags differs from the wanted
        /// set, writes the wanted set back. The wanted set allows the front USB switch and turns
        /// off auto present, auto retract, reject via outlet and USB consumption reporting. Errors
        /// are logged, never thrown.
        /// </summary>
        private void HandleCheckCapabilitiesSet()
        {
            Helpers.Log.Log.WriteLine("Check capabilities settings");
            int res;
            XfsCapabilities caps = new XfsCapabilities();
            try
            {
                res = _device.GetCapabilities(out caps);
                Helpers.Log.Log.WriteLine("Capabilities [res:{0}] [{1}]", res, Helpers.Serializer.SerializerHelper.ToJSON(caps));
                if (res == 0)
                {
                    // The wanted state matches the flow of this class, in which Present, Retract
                    // and Reject are sent explicitly.
                    if (!(caps.AllowUsbFrontSwitch && !caps.AutoPresent && !caps.AutoRetract && !caps.RejectViaOutlet) || caps.ReportUsbConsumption)
                    {
                        Helpers.Log.Log.WriteLine("Capabilities are not correctly set, try to change");
                        caps.AllowUsbFrontSwitch = true;
                        caps.AutoPresent = false;
                        caps.AutoRetract = false;
                        caps.RejectViaOutlet = false;
                        caps.ReportUsbConsumption = false;
                        // All five flags are written together, and the result is only logged.
                        res = _device.SetCapabilities(caps);
                        Helpers.Log.Log.WriteLine("SetCapabilities [res: {0} - {1}] ", (res == 0) ? "SUCCESS" : "ERROR", res);
                    }
                }
            }
            catch(Exception ex)
            {
                Helpers.Log.Log.WriteLine("Exception [{0}]", ex.Message);
            }
        }

        public override void Park()
        {
            Helpers.Log.Log.WriteLine("INFO - the PARK command of the current asynchronous operation has been sent...");

            // Atempting to retrieve the process response event
            _autoResetEvent.Reset();
            _operationCompletedResult = BnrXfsErrorCode.NotUsed;

            _device.Park();
            // _status is marked UnderAforceLoading as soon as the command is sent, before its
            // result is known. A later DeviceStatusUpdate overwrites it.
            _status.Status = DeviceStatusCode.UnderAforceLoading;

            if (!_autoResetEvent.WaitOne(100000) || _operationCompletedResult != BnrXfsErrorCode.WFS_SUCCESS)
            {
                throw new Exception(string.Format("ERROR - the PARK command has been aborted due to an error [{0}]", _operationCompletedResult));
            }

            Helpers.Log.Log.WriteLine("INFO - the PARK command has been completed ;)");
        }

        /// <summary>
        /// Waits 60 s instead of 100 s. DeviceStatusUpdate may also run this on a background thread
        /// when recovery is needed, and that run shares _autoResetEvent with any command in flight.
        /// </summary>
        public override void Reset()
        {
            Helpers.Log.Log.WriteLine("INFO - the RESET process has begun...");

            _autoResetEvent.Reset();
            _operationCompletedResult = BnrXfsErrorCode.NotUsed;

            _device.Reset();

            if (!_autoResetEvent.WaitOne(60000) || _operationCompletedResult != BnrXfsErrorCode.WFS_SUCCESS)
            {
                throw new Exception(string.Format("ERROR - the RESET process has been aborted due to an error [{0}]", _operationCompletedResult));
            }

            Helpers.Log.Log.WriteLine("INFO - the RESET process has been completed ;)");
        }

        /// <summary>
        /// Sets the maximum note level of each denomination after three checks, in order. Each
        /// denomination needs a REJECT-routed unit, each level must be at least the units' summed
        /// Low, and the total must fit MaxNumberRecyclingUnit. Only then does RedistributeRouting
        /// re-plan the recyclers.
        /// </summary>
        public override void SetDenominationMaxLevel(CashLevel[] denominationsLevel)
        {
            Helpers.Log.Log.WriteLine("INFO - the SET_DENOMINATION_MAXLEVEL process has begun...");

            BnrCashUnit cuClone = (BnrCashUnit)_device.CashUnit.Clone();

            _deviceCashUnits = cuClone;

            // REJECT is the route that the recycling check looks for.
            CashLevel[] notRecyclingL = ReadUnverifiedRoute(denominationsLevel, CashUnitKind.REJECT);

            if (notRecyclingL.Length != 0)
                throw new ArgumentException(string.Format("Following denominations [{0}] are not in recycling mode, unable to set Max Level", Helpers.ToType.Helper.ToText(notRecyclingL)));

            // With checkMin false, each maximum must be at least the summed Low of its units.
            CashLevel[] inconsistentL = ReadInconsistentLevel(denominationsLevel, false);

            if (inconsistentL.Length != 0)
                throw new ArgumentException(string.Format("Following denominations [{0}] have Min level greater than Max level", Helpers.ToType.Helper.ToText(inconsistentL)));

            int maxNumberOfRU = MaxNumberRecyclingUnit;
            CashUnit[] cashUnits = RetrieveCashUnits(denominationsLevel, CashUnitKind.REJECT);
            // Requested levels plus the High of REJECT-routed units whose value is not in the
            // request. Example: levels 60 and 30 plus 40 from an untouched unit give 130, which
            // fails against a capacity of 120.
            int totalBillsNumber = denominationsLevel.Sum(x => x.Level) + cashUnits.Sum(x => x.Threshold.High);

            if (totalBillsNumber > maxNumberOfRU)
                throw new ArgumentException(string.Format("Current configuration would bring max number of NOTE units to {0} while its threshold is {1}", totalBillsNumber, maxNumberOfRU));

            // Edits cuClone in place and reports whether anything was planned.
            bool hasChanges = RedistributeRouting(denominationsLevel, cuClone);

            if (hasChanges)
            {
                // ReadCashUnit builds thresholds from Full and never reads High. Copying High into
                // Full for units whose names start with RE makes the new levels visible through
                // CashUnits.
                cuClone.PhysicalCashUnits.Where(x => x.Name.StartsWith("RE")).ToList().ForEach(x => x.Threshold.Full = x.Threshold.High);
                _device.ConfigureCashUnit(cuClone);
                _deviceCashUnits = cuClone;
            }

            Helpers.Log.Log.WriteLine("INFO - the SET_DENOMINATION_MAXLEVEL process has been completed ;)");
        }

        /// <summary>
        /// Sets minimum levels by spreading each requested level over the unlocked recyclers of
        /// that denomination.
        /// </summary>
        public override void SetDenominationMinLevel(CashLevel[] denominationsLevel)
        {
            Helpers.Log.Log.WriteLine("INFO - the SET_DENOMINATION_MINLEVEL process has begun...");

            BnrCashUnit cuClone = (BnrCashUnit)_device.CashUnit.Clone();

            _deviceCashUnits = cuClone;

            CashLevel[] notRecyclingL = ReadUnverifiedRoute(denominationsLevel, CashUnitKind.REJECT);

            if (notRecyclingL.Length != 0)
                throw new ArgumentException(string.Format("Following denominations [{0}] are not in recycling mode, unable to set Min Level", Helpers.ToType.Helper.ToText(notRecyclingL)));

            // With checkMin true, a level must not exceed the units' summed High.
            CashLevel[] inconsistentL = ReadInconsistentLevel(denominationsLevel, true);

            if (inconsistentL.Length != 0)
                throw new ArgumentException(string.Format("Following denominations [{0}] have Min level greater than Max level", Helpers.ToType.Helper.ToText(inconsistentL)));

            bool hasChanges = false;

            foreach (CashLevel cL in denominationsLevel)
            {
                // Sorted by physical High, smallest first. A small unit takes what it can and
                // passes its shortfall on to the larger ones.
                List<LogicalCashUnit> rUs = cuClone.LogicalCashUnits.Where(x => x.CuType == CashUnitInfoType.WFS_INFO_CASH_CU_LOGICAL && x.CuKind == BnrCashUnitKind.RECYCLER && x.CashType.Value == cL.Denomination.Value && x.CashType.CurrencyCode == cL.Denomination.CurrencyCode && !x.PhysicalCashUnit.Locked).OrderBy(x => x.PhysicalCashUnit.Threshold.High).ToList();

                // Even share plus remainder. If no unlocked recycler holds the denomination, the
                // division by a zero count throws DivideByZeroException.
                int divider = cL.Level / rUs.Count;
                int remainder = cL.Level % rUs.Count;

                foreach (LogicalCashUnit rU in rUs)
                {
                    // A unit below its share gets its own High and carries the shortfall on. A
                    // unit at or above its share gets the share plus the carried remainder.
                    // Example: level 100 over Highs 30 and 100 gives a share of 50; the first unit
                    // gets 30 and carries 20, and the second gets 70.
                    int delta = rU.PhysicalCashUnit.Threshold.High - divider;
                    int minToBeSet = delta < 0 ? divider - Math.Abs(delta) : divider + remainder;

                    // Only a changed Low marks the clone to be pushed.
                    if (rU.PhysicalCashUnit.Threshold.Low != minToBeSet)
                    {
                        hasChanges = true;
                        rU.PhysicalCashUnit.Threshold.Low = minToBeSet;
                    }

                    // The carry is updated whether or not the unit's Low changed.
                    remainder = delta < 0 ? remainder + Math.Abs(delta) : 0;
                }
            }

            if (hasChanges)
            {
                _device.ConfigureCashUnit(cuClone);
                _deviceCashUnits = cuClone;
            }

            Helpers.Log.Log.WriteLine("INFO - the SET_DENOMINATION_MINLEVEL process has been completed ;)");
        }

        /// <summary>
        /// Applies routes. NONE makes a denomination non-dispensable and any other route makes it
        /// dispensable. Recyclers of the type are unlocked for REJECT and otherwise locked with
        /// zero thresholds. A REJECT denomination that no recycler carries takes the first locked
        /// recycler.
        /// </summary>
        public override void SetDenominationRoute(CashRoute[] denominationsRoute)
        {
            Helpers.Log.Log.WriteLine("INFO - the SET_DENOMINATION_ROUTE process has begun...");

            XfsDenominationInfo[] denominations = (XfsDenominationInfo[])_device.Denominations.Clone();
            BnrCashUnit cuClone = (BnrCashUnit)_device.CashUnit.Clone();

            // The caches point at the clones being edited.
            _deviceCashUnits = cuClone;
            _deviceDenominations = denominations;

            bool denomChanges = false;
            bool cUChanges = false;

            // Ordered by route value, then by denomination. Routes processed earlier can lock
            // recyclers that a later REJECT route then picks up as free.
            CashRoute[] orderedDenomRoutes = denominationsRoute.OrderBy(x => (int)x.Route).ThenBy(x => x.Denomination.Value).ToArray();

            foreach (CashRoute dr in orderedDenomRoutes)
            {
                for (int i = 0; i < denominations.Length; i++)
                {
                    // Every variant with the same value and currency gets the same Enabled state.
                    if (denominations[i].CashType.Value == dr.Denomination.Value && denominations[i].CashType.CurrencyCode == dr.Denomination.CurrencyCode)
                    {
                        if (dr.Route == CashUnitKind.NONE)
                        {
                            if (denominations[i].Enabled != EnableDenomination.NonDispensable)
                            {
                                denomChanges = true;
                                denominations[i].Enabled = EnableDenomination.NonDispensable;
                            }
                        }
                        else
                        {
                            if (denominations[i].Enabled != EnableDenomination.Dispensable)
                            {
                                denomChanges = true;
                                denominations[i].Enabled = EnableDenomination.Dispensable;
                            }
                        }
                    }
                }

                bool deviceCUHasDenomination = false;

                for (int i = 0; i < cuClone.LogicalCashUnits.Count; i++)
                {
                    // Both locked and unlocked recyclers of the type are visited.
                    if (cuClone.LogicalCashUnits[i].CuType == CashUnitInfoType.WFS_INFO_CASH_CU_LOGICAL && cuClone.LogicalCashUnits[i].CuKind == BnrCashUnitKind.RECYCLER && cuClone.LogicalCashUnits[i].CashType.Value == dr.Denomination.Value && cuClone.LogicalCashUnits[i].CashType.CurrencyCode == dr.Denomination.CurrencyCode)
                    {
                        // Unlocking keeps the unit's existing thresholds, while locking zeroes Low
                        // and High.
                        if (dr.Route == CashUnitKind.REJECT)
                        {
                            if (cuClone.LogicalCashUnits[i].PhysicalCashUnit.Locked)
                            {
                                cUChanges = true;
                                cuClone.LogicalCashUnits[i].PhysicalCashUnit.Locked = false;
                            }

                            deviceCUHasDenomination = true;
                        }
                        else
                        {
                            if (!cuClone.LogicalCashUnits[i].PhysicalCashUnit.Locked)
                            {
                                cUChanges = true;
                                cuClone.LogicalCashUnits[i].PhysicalCashUnit.Locked = true;
                                cuClone.LogicalCashUnits[i].PhysicalCashUnit.Threshold.Low = 0;
                                cuClone.LogicalCashUnits[i].PhysicalCashUnit.Threshold.High = 0;
                            }
                        }
                    }
                }

                // deviceCUHasDenomination is true only when a recycler logical unit already
                // carries this type, locked or not.
                if (dr.Route == CashUnitKind.REJECT && !deviceCUHasDenomination)
                {
                    // The first locked recycler in list order is taken, and its old cash type is
                    // overwritten.
                    string freePCU = cuClone.LogicalCashUnits.Where(x => x.CuType == CashUnitInfoType.WFS_INFO_CASH_CU_LOGICAL && x.CuKind == BnrCashUnitKind.RECYCLER && x.PhysicalCashUnit.Locked).Select(x => x.PhysicalCashUnit.Name).FirstOrDefault();
                    Threshold lev = new Threshold(0, 0, 0, 0);
                    // With no locked recycler left, the route cannot be applied.
                    if (string.IsNullOrEmpty(freePCU))
                        throw new Exception(string.Format("ERROR - the SetDenominationsRoute process has been aborted due to an error [ All recyclers have already been assigned. You can change the route of denomination [{0} {1}] or release an assigned recycler! ]", dr.Denomination.CurrencyCode, dr.Denomination.Value));
                    // PrepareCashUnit4Route returns true whenever it returns without throwing, so
                    // this marks the clone as changed. Thresholds start at zero.
                    cUChanges = PrepareCashUnit4Route(dr, freePCU, lev, cuClone, true, denominations);
                }
            }

            // Denominations are pushed before cash units.
            if (denomChanges)
            {
                _device.UpdateDenomination(denominations);
                _deviceDenominations = denominations;
            }

            if (cUChanges)
            {
                Helpers.Log.Log.WriteLine("cuClone before ROUTE: " + Helpers.Serializer.SerializerHelper.ToJSON(cuClone));
                _device.ConfigureCashUnit(cuClone);
                _deviceCashUnits = cuClone;
            }

            Helpers.Log.Log.WriteLine("INFO - the SET_DENOMINATION_ROUTE process has been completed ;)");
        }

        /// <summary>
        /// Points the loader at the cash type of an existing unlocked recycler. The loader's
        /// logical units take that primary type and its first secondary type and are unlocked with
        /// zero thresholds. The first Loader module from _device.Modules gets the same type.
        /// </summary>
        public override void SetLoaderCashType(int loaderCashType)
        {
            Helpers.Log.Log.WriteLine("INFO - the SET_LOADER_CASHTYPE process has begun...");

            XfsDenominationInfo[] denominations = (XfsDenominationInfo[])_device.Denominations.Clone();
            BnrCashUnit cuClone = (BnrCashUnit)_device.CashUnit.Clone();

            bool hasChanges = false;

            // Empty when no loader logical unit exists. Nothing then changes and no error is
            // raised, as long as a matching recycler exists.
            string pcuName = cuClone.LogicalCashUnits.Where(x => x.CuType == CashUnitInfoType.WFS_INFO_CASH_CU_LOGICAL && x.CuKind == BnrCashUnitKind.LOADER).Select(x => x.PhysicalCashUnit.Name).FirstOrDefault();
            LogicalCashUnit newLoaderCU = cuClone.LogicalCashUnits.Where(x => x.CuType == CashUnitInfoType.WFS_INFO_CASH_CU_LOGICAL && x.CuKind == BnrCashUnitKind.RECYCLER && !x.PhysicalCashUnit.Locked && x.CashType.Value == loaderCashType).OrderBy(x => x.CashType.Value).FirstOrDefault();

            // Throws before any change when no unlocked recycler carries the requested value.
            if (newLoaderCU == null) throw new ArgumentException(string.Format("Unable to set loader to cashType[{0}]", loaderCashType));

            if (!string.IsNullOrEmpty(pcuName))
            {
                for (int i = 0; i < cuClone.LogicalCashUnits.Count; i++)
                {
                    if (cuClone.LogicalCashUnits[i].PhysicalCashUnit.Name == pcuName)
                    {
                        if(newLoaderCU != null)
                        {
                            // Skipped when the loader already has this value, so repeating the
                            // call pushes nothing.
                            if (cuClone.LogicalCashUnits[i].CashType.Value != loaderCashType)
                            {
                                hasChanges = true;
                                cuClone.LogicalCashUnits[i].CashType = (BnrCashType)newLoaderCU.CashType.Clone();
                                cuClone.LogicalCashUnits[i].SecondaryCashTypes.Clear();

                                if (newLoaderCU.SecondaryCashTypes.Count() > 0)
                                    cuClone.LogicalCashUnits[i].SecondaryCashTypes.Add((BnrCashType)newLoaderCU.SecondaryCashTypes[0].Clone());

                                cuClone.LogicalCashUnits[i].PhysicalCashUnit.Locked = false;
                                cuClone.LogicalCashUnits[i].PhysicalCashUnit.Threshold.Low = 0;
                                cuClone.LogicalCashUnits[i].PhysicalCashUnit.Threshold.High = 0;

                                BnrModules.Module[] modules = _device.Modules;

                                foreach (BnrModules.Module module in modules)
                                {
                                    // Only the first Loader module is updated.
                                    if (module.GetType() == typeof(BnrModules.Loader.Loader))
                                    {
                                        module.CashType = (BnrCashType)newLoaderCU.CashType.Clone();
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if(!cuClone.LogicalCashUnits[i].PhysicalCashUnit.Locked)
                            {
                                hasChanges = true;
                                cuClone.LogicalCashUnits[i].PhysicalCashUnit.Locked = true;
                            }
                            throw new ArgumentException(string.Format("Unable to set loader to cashType[{0}]", loaderCashType));
                        }
                    }
                }
            }

            if (hasChanges)
            {

                Helpers.Log.Log.WriteLine("cuClone before ROUTE: " + Helpers.Serializer.SerializerHelper.ToJSON(cuClone));

                _device.ConfigureCashUnit(cuClone);
                _deviceCashUnits = cuClone;
            }

            Helpers.Log.Log.WriteLine("INFO - the SET_LOADER_CASHTYPE process has been completed ;)");
        }
        #endregion
        #region custom helper

        /// <summary>
        /// Greedy estimate over REJECT-routed units, largest denomination first, each capped by its
        /// stock. Example: 2700 with one 1000 note and ten 500 notes takes one 1000, then three
        /// 500, leaving 200 not dispensable.
        /// </summary>
        private List<CashLevel> evaluateDispense(int amount, string currency, out int notDispensable)
        {
            List<CashLevel> result = new List<CashLevel>();

            List<CashUnit> cuRejects = CashUnits.Where(x => x.Route == CashUnitKind.REJECT).OrderByDescending(x => x.Denomination.Amount).ToList();

            // manage specific case when to be dispensed amount is less than minimal denomination value
            if (cuRejects.Count > 0 && amount < cuRejects[cuRejects.Count - 1].Denomination.Amount)
            {
                // An amount below the smallest routed denomination is wholly not dispensable. Null
                // CashUnits throws before this point.
                notDispensable = amount;
                return result;
            }

            int dispensedAmount = 0;
            int toBeDispensedAmount = amount;

            Helpers.Log.Log.WriteLine("INFO - evaluateDispense: toBeDispensed{0} )", amount);
            foreach (CashUnit cu in cuRejects)
            {
                if (dispensedAmount >= amount) break;
                int currentModule = (toBeDispensedAmount % cu.Denomination.Amount);
                int currentDispensedAmount = 0;
                Helpers.Log.Log.WriteLine("INFO - evaluateDispense: on currentAmount {0}, Denomination.Amount {1} module {2})", toBeDispensedAmount, cu.Denomination.Amount, currentModule);
                if (currentModule < cu.Denomination.Amount)
                {
                    // Notes still needed at this value, capped by the sum of the positive item
                    // counts.
                    int required = toBeDispensedAmount / cu.Denomination.Amount;
                    int dispensableForCU = Math.Min(required, cu.Denomination.Items.Where(x => x.Count > 0).Sum(x => x.Count));
                    Helpers.Log.Log.WriteLine("INFO - evaluateDispense: dispensable {0}, required {1}, count {2})", dispensableForCU, required, cu.Denomination.Items.Where(x => x.Count > 0));

                    if (dispensableForCU > 0)
                    {
                        currentDispensedAmount = dispensableForCU * cu.Denomination.Amount;
                        dispensedAmount += currentDispensedAmount;
                        CashLevel cashLevel = new CashLevel(new CashType(currency, cu.Denomination.Amount), dispensableForCU, null);
                        result.Add(cashLevel);
                    }
                }
                toBeDispensedAmount -= currentDispensedAmount;
            }
            notDispensable = (amount - dispensedAmount);
            return result;
        }

        /// <summary>
        /// Dispenses by amount. With thenDispense false, only evaluateDispense runs. Otherwise the
        /// amount is rounded down to a multiple of MINIMUM_DENOMINATION_VALUE and dispensed with
        /// the device's own change algorithm.
        /// </summary>
        private void DenominateThenDispense(int amount, string currency, out int notDispensable, bool thenDispense)
        {
            string dispensingMode = GetDispensingModeSettings();
            ChangeAlgorithm mode = GetChangeAlgorithm(dispensingMode);

            Helpers.Log.Log.WriteLine("INFO - the DENOMINATE (then DISPENSE) process has begun [mode {0}...", dispensingMode);

            // Just evaluate that in case of future operarion 
            if (!thenDispense)
            {
                evaluateDispense(amount, currency, out notDispensable);
            }
            else
            {
                int toBeDispenseAmount = amount;

                int dispensedAmount = 0, notDispensedAmount = 0;

                // Example: 1750 sets 250 aside and leaves 1500.
                int notDispensableAmount = toBeDispenseAmount % MINIMUM_DENOMINATION_VALUE;

                toBeDispenseAmount -= notDispensableAmount;

                try
                {
                    Helpers.Log.Log.WriteLine("INFO - the DENOMINATE (then DISPENSE) process --> dispensed [{0}/{1}] | not_dispensed [{2}] | not_dispensable [{3}]", dispensedAmount, amount, notDispensedAmount, notDispensableAmount);

                    for (int i = 0; i < toBeDispenseAmount / MINIMUM_DENOMINATION_VALUE; i++)
                    {
                        Helpers.Log.Log.WriteLine("INFO - the DENOMINATE (then DISPENSE) process --> attempts [{0}/{1}]", i, (toBeDispenseAmount / MINIMUM_DENOMINATION_VALUE));

                        // Each attempt asks for what remains after the notes counted as not
                        // dispensed.
                        int currentAmount = toBeDispenseAmount - notDispensedAmount;

                        if (thenDispense)
                        {
                            _autoResetEvent.Reset();
                            _operationCompletedResult = BnrXfsErrorCode.NotUsed;

                            Helpers.Log.Log.WriteLine("INFO - the DENOMINATE Dispensing BNR");
                            // The whole remaining amount goes out in one command.
                            _device.Dispense(currentAmount, currency, mode);

                            if (!_autoResetEvent.WaitOne(100000) || _operationCompletedResult != BnrXfsErrorCode.WFS_SUCCESS)
                            {
                                // If some bills have been dispensed and taken ... for note take error
                                if (_operationCompletedResult == BnrXfsErrorCode.WFS_ERR_DISP_TOOMANYITEMS || _operationCompletedResult == BnrXfsErrorCode.WFS_ERR_DISP_SHUTTERTIMEOUT)
                                {
                                    // Too many items and shutter timeout count the whole attempt
                                    // as not dispensed. A hardware error throws, and any other
                                    // failure adds nothing.
                                    notDispensedAmount += currentAmount;

                                    Helpers.Log.Log.WriteLine("INFO - the DENOMINATE process --> total_not_dispensed [{0}] by [{1}]", notDispensedAmount, _operationCompletedResult);
                                }
                                else if (_operationCompletedResult == BnrXfsErrorCode.WFS_ERR_HARDWARE_ERROR)
                                {
                                    throw new Exception(string.Format("ERROR - the DISPENSE process has been aborted due to an error [{0}]", _operationCompletedResult));
                                }

                            }
                            else
                            {
                                // Counted as dispensed only when the notes were presented
                                // successfully.
                                if (Present(false))
                                    dispensedAmount += currentAmount;
                            }
                        }
                        else
                        {
                            dispensedAmount += currentAmount;
                        }

                        // Subtracts the attempt, clears the not-dispensed carry and sets i to -1,
                        // so the loop bound is recomputed from the new remainder.
                        toBeDispenseAmount -= currentAmount;
                        notDispensedAmount = 0;
                        i = -1;

                        Helpers.Log.Log.WriteLine("INFO - the DENOMINATE (then DISPENSE) process --> total_to_dispense [{0}]", toBeDispenseAmount);
                        Helpers.Log.Log.WriteLine("INFO - the DENOMINATE (then DISPENSE) process --> total_not_dispensed [{0}]", notDispensedAmount);
                        Helpers.Log.Log.WriteLine("INFO - the DENOMINATE (then DISPENSE) process --> DISPENSED [{0}/{1}] | NOT_DISPENSED [{2}] | NOT_DISPENSABLE [{3}]", dispensedAmount, amount, notDispensedAmount, notDispensableAmount);
                    }
                }
                finally
                {

                    // Runs in finally, so even after a hardware error notDispensable is the amount
                    // minus what was presented, including the part set aside.
                    notDispensable = (amount - dispensedAmount);
                    Helpers.Log.Log.WriteLine("INFO - the DENOMINATE (then DISPENSE) process --> dispensed [{0}/{1}] | not_dispensed [{2}] (not_dispensable part [{3}])", dispensedAmount, amount, notDispensable, notDispensableAmount);
                    Helpers.Log.Log.WriteLine("INFO - the DENOMINATE (then DISPENSE) process --> not_dispensed [{0}]", notDispensable);
                }

                Helpers.Log.Log.WriteLine("INFO - the DENOMINATE (then DISPENSE) process has been completed ;)");
            }
        }

        /// <summary>
        /// Turns requested counts into device items against the first unlocked recycler of each
        /// type and records any shortfall. When thenDispense is true, it then dispenses them in
        /// batches.
        /// </summary>
        private void DenominateThenDispense(CashCount[] toDispense, out CashCount[] notDispensed, bool thenDispense)
        {
            Helpers.Log.Log.WriteLine("INFO - the DENOMINATE (then DISPENSE) process has begun...");

            List<XfsDenominationItem> denominationsList = new List<XfsDenominationItem>();
            List<List<XfsDenominationItem>> subDenominationsList = new List<List<XfsDenominationItem>>();

            List<CashCount> notDispensableList = new List<CashCount>();

            BnrCashUnit cuClone = (BnrCashUnit)_device.CashUnit.Clone();

            foreach (CashCount cashcount in toDispense)
            {
                // Only the first unlocked recycler of a type is used. Duplicate entries for one
                // type are each checked against that unit's full count.
                LogicalCashUnit cashUnitLogical = cuClone.LogicalCashUnits.Where(x => x.CuType == CashUnitInfoType.WFS_INFO_CASH_CU_LOGICAL && x.CuKind == BnrCashUnitKind.RECYCLER && x.CashType.Value == cashcount.Denomination.Value && x.CashType.CurrencyCode == cashcount.Denomination.CurrencyCode && !x.PhysicalCashUnit.Locked).FirstOrDefault();

                if (cashUnitLogical != null)
                {
                    // Example: 8 requested with 5 in the unit asks for 5 and records 3 as not
                    // dispensable. With 0 in the unit, only the shortfall is recorded.
                    if (cashcount.Count <= cashUnitLogical.Count)
                    {
                        denominationsList.Add(new XfsDenominationItem(cashcount.Count, cashUnitLogical.Number));
                    }
                    else
                    {
                        if (cashUnitLogical.Count > 0) denominationsList.Add(new XfsDenominationItem(cashUnitLogical.Count, cashUnitLogical.Number));

                        notDispensableList.Add(new CashCount(cashcount.Denomination, cashcount.Count - cashUnitLogical.Count));
                    }
                }
                else notDispensableList.Add(new CashCount(cashcount.Denomination, cashcount.Count));
            }

            // notDispensed is set before anything is dispensed, so it reflects stock shortfall
            // only. A later failed present adds the notes of its batch.
            notDispensed = notDispensableList.ToArray();

            if (thenDispense)
            {
                //Create SubList of denominations to be dispensed/denominated/taken (maximum 15 bills)
                if (denominationsList.Count > 0)
                {
                    List<XfsDenominationItem> list = new List<XfsDenominationItem>();

                    // Packs items into batches of at most MAXIMUM_BILL_WITHDRAWAL notes. An item
                    // that does not fit is split: its first part fills the current batch, the rest
                    // replaces it, and j-- revisits it. Example: counts 10, 8 and 4 give batches
                    // [10, 5] and [3, 4]; a single 40 gives 15, 15 and 10.
                    for (int i = 0, j = 0; j < denominationsList.Count; j++)
                    {
                        if ((i + denominationsList[j].Count) <= MAXIMUM_BILL_WITHDRAWAL)
                        {
                            list.Add(denominationsList[j]);

                            i += denominationsList[j].Count;
                            // A batch closes either when it overflows or after the last item, so
                            // the tail batch is always kept.
                            if (j == denominationsList.Count - 1)
                                subDenominationsList.Add(list);
                        }
                        else
                        {
                            // Room left in the current batch. When it is zero the batch is already
                            // full, and no partial item is added.
                            int toRemain = MAXIMUM_BILL_WITHDRAWAL - i;

                            if (toRemain > 0)
                                list.Add(new XfsDenominationItem(toRemain, denominationsList[j].Unit));

                            subDenominationsList.Add(list);

                            list = new List<XfsDenominationItem>();

                            if ((denominationsList[j].Count - toRemain) > 0)
                            {
                                denominationsList[j] = new XfsDenominationItem(denominationsList[j].Count - toRemain, denominationsList[j].Unit);
                                j--;
                            }
                            i = 0;
                        }
                    }
                }

                foreach (List<XfsDenominationItem> list in subDenominationsList)
                {
                    _autoResetEvent.Reset();
                    _operationCompletedResult = BnrXfsErrorCode.NotUsed;

                    // Each batch is denominated and then dispensed, with a 100 s wait for each
                    // step. A failure throws, and later batches are not tried.
                    _device.Denominate(list.ToArray());

                    if (!_autoResetEvent.WaitOne(100000) || _operationCompletedResult != BnrXfsErrorCode.WFS_SUCCESS)
                    {
                        throw new Exception(string.Format("ERROR - the DENOMINATE process has been aborted due to an error [{0}]", _operationCompletedResult));
                    }

                    _autoResetEvent.Reset();
                    _operationCompletedResult = BnrXfsErrorCode.NotUsed;

                    _device.Dispense(list.ToArray());

                    if (!_autoResetEvent.WaitOne(100000) || _operationCompletedResult != BnrXfsErrorCode.WFS_SUCCESS)
                    {
                        throw new Exception(string.Format("ERROR - the DISPENSE process has been aborted due to an error [{0}]", _operationCompletedResult));
                    }

                    if (list.Sum(x => x.Count) > 0)
                    {
                        // If the present fails, the batch's notes are added to notDispensed,
                        // mapping each item's unit number back to its cash type in the clone.
                        if (!Present(false))
                        {
                            notDispensed = notDispensed.Concat(list.Select(x => new CashCount(cuClone.LogicalCashUnits.Where(y => y.Number == x.Unit).Select(y => new CashType(y.CashType.CurrencyCode, y.CashType.Value)).First(), x.Count))).ToArray();
                        }
                    }
                }
            }

            Helpers.Log.Log.WriteLine("INFO - the DENOMINATE (then DISPENSE) process has been completed ;)");
        }

        /// <summary>
        /// Rebuilds this unit type's entries in _status.DevicePartStatusList and sets
        /// _status.Status. Only BnrApiException is caught here; it marks the device NotOperational
        /// and adds a part named by its code. Other exceptions, apart from the per-item cast below,
        /// reach the caller.
        /// </summary>
        private void DeviceStatusUpdate()
        {
            try
            {
                // CashUnits reads the caches. When they are empty the null result makes the query
                // below throw out of this method.
                CashUnit[] cashUnits = CashUnits;

                _status.DevicePartStatusList.RemoveAllCashType(_cashUnitType);

                // Adds one entry for each distinct pair of kind and status among banknote, coin
                // and REJECT units. A pair that is not OK is flagged as an error.
                cashUnits.Where(x => x.Kind == CashUnitKind.BANKNOTES || x.Kind == CashUnitKind.COINS || x.Kind == CashUnitKind.REJECT).
                    Select(x => new { Code = x.Kind.ToString().ToUpper(), Description = x.Status.ToString().ToUpper(), InError = (x.Status != CashUnitStatus.OK) }).
                    Distinct().
                    ToList().
                    ForEach(x => _status.DevicePartStatusList.Add(new DevicePart(x.Code, x.Description, x.InError, _cashUnitType)));

                // The device status is read once for the door, hardware and configuration parts.
                // The force-loading test below reads it again.
                BnrStatus status = _device.Status;

                _status.DevicePartStatusList.Add(new DevicePart("SAFEDOOR_STATUS", status.SafeDoorStatus.ToString(), (status.SafeDoorStatus != SafeDoorType.Closed), _cashUnitType));
                _status.DevicePartStatusList.Add(new DevicePart("HARDWARE_STATUS", status.DeviceStatus == BnrDeviceStatus.HardwareError?"ERROR":"OK", (status.DeviceStatus == BnrDeviceStatus.HardwareError), _cashUnitType));
                _status.DevicePartStatusList.Add(new DevicePart("WRONGCONFIGURATION_COVERSOPEN_CASHBOXFULL", status.DeviceStatus == BnrDeviceStatus.WrongMachineConfiguration?"ERROR":"OK", (status.DeviceStatus == BnrDeviceStatus.WrongMachineConfiguration), _cashUnitType));

                _status.DevicePartStatusList.Remove("BILLSTORAGE_STATUS", _cashUnitType);
                _status.DevicePartStatusList.Remove("MODULE_STATUS", _cashUnitType);
                _status.DevicePartStatusList.Remove("BILLTRANSPORT_STATUS", _cashUnitType);
                _status.DevicePartStatusList.Remove("CASHTYPE_STATUS", _cashUnitType);
                _status.DevicePartStatusList.Remove("MAINMODULE_STATUS", _cashUnitType);
                _status.DevicePartStatusList.Remove("DISPENSER_STATUS", _cashUnitType);

                // An unknown dispenser state makes the device NotOperational and adds a
                // DISPENSER_STATUS part.
                if (status.DispenserStatus == DispenserStatus.StatusUnknown)
                {
                    _status.Status = DeviceStatusCode.NotOperational;
                    _status.DevicePartStatusList.Add(new DevicePart("DISPENSER_STATUS", status.DispenserStatus.ToString(), (status.DispenserStatus != DispenserStatus.Active), _cashUnitType));
                }

                // Module details are read unless the device is under force loading while the
                // dispenser is active.
                if (_device.Status.DeviceStatus != BnrDeviceStatus.UnderAforceLoading || status.DispenserStatus != DispenserStatus.Active)
                {
                    SystemStatusDetail superDetail = _device.SystemStatusOverviewDetail;

                    foreach (object obj in superDetail.item)
                    {
                        try
                        {
                            // Items that cannot be cast to the base class are logged and still
                            // checked against the types below. NotInOperation items are skipped.
                            BnrModules.ModuleStatusOverviewBaseClass x = (BnrModules.ModuleStatusOverviewBaseClass)obj;
                            if (x.OperationalStatus == BnrModules.OperationalStatus.NotInOperation)
                            {
                                // this component is not installed or it is not supported
                                continue;
                            }
                        }
                        catch (InvalidCastException ice)
                        {
                            Helpers.Log.Log.WriteLine("INFO - InvalidCastException: {0}", ice.Message);
                        }
                        #region bundler
                        if (obj is BnrModules.BundlerStatusOverview)
                        {
                            BnrModules.BundlerStatusOverview bsov = (BnrModules.BundlerStatusOverview)obj;

                            Helpers.Log.Log.WriteLine("INFO - ModuleStatusOverview<{0}>: {1}", bsov.GetType(), Helpers.Serializer.SerializerHelper.ToJSON(bsov));

                            // The bundler reports its storage status even when its error code is
                            // set.
                            if (bsov.errorCode != BnrModuleErrorCode.WFS_SUCCESS)
                            {
                                _status.DevicePartStatusList.Add(new DevicePart("MODULE_STATUS", bsov.errorCode.ToString(), (bsov.errorCode != BnrModuleErrorCode.WFS_SUCCESS), _cashUnitType, "BUNDLER"));
                            }

                            if (bsov.billStorageStatus != BnrModules.BillStorageStatus.BillStorageStatusOK)
                            {
                                _status.DevicePartStatusList.Add(new DevicePart(Helpers.ToType.Helper.ToErrorSeverity(bsov.billStorageStatus), "BUNDLER_BILLSTORAGE_STATUS", bsov.billStorageStatus.ToString(), _cashUnitType, "BUNDLER", null));
                            }

                            // A module that is not OK adds one part for each element that is
                            // NotWorking, read from that module's live status.
                            if (bsov.OperationalStatus != BnrModules.OperationalStatus.OK)
                            {
                                BnrModules.Status moduleStatus = _device.Bundler.Status;

                                List<BnrModules.Element.ElementStatus> mes = moduleStatus.Items.Where(x => x.OperationalStatus == BnrModules.OperationalStatus.NotWorking).Select(x => x).ToList();

                                foreach (BnrModules.Element.ElementStatus es in mes)
                                {
                                    _status.DevicePartStatusList.Add(new DevicePart(DevicePartType.Module, enumhelpers.ToElementIDString(es.Id), (es.ErrorCode == null ? "" : es.ErrorCode.ToString()), _cashUnitType, "BUNDLER", null));
                                }
                            }
                        }
                        #endregion
                        #region cashbox
                        else if (obj is BnrModules.CashboxStatusOverview)
                        {
                            BnrModules.CashboxStatusOverview csov = (BnrModules.CashboxStatusOverview)obj;

                            Helpers.Log.Log.WriteLine("INFO - CashboxStatusOverview<{0}>: {1}", csov.GetType(), Helpers.Serializer.SerializerHelper.ToJSON(csov));

                            // For the cashbox, loader, main module, recycler and spine, a set
                            // error code replaces the finer storage, transport and cash type
                            // checks.
                            if (csov.errorCode != BnrModuleErrorCode.WFS_SUCCESS)
                            {
                                _status.DevicePartStatusList.Add(new DevicePart("MODULE_STATUS", csov.errorCode.ToString(), (csov.errorCode != BnrModuleErrorCode.WFS_SUCCESS), _cashUnitType, "CASHBOX"));
                            }
                            else
                            {
                                if (csov.billStorageStatus != BnrModules.BillStorageStatus.BillStorageStatusOK)
                                    _status.DevicePartStatusList.Add(new DevicePart(Helpers.ToType.Helper.ToErrorSeverity(csov.billStorageStatus), "BILLSTORAGE_STATUS", csov.billStorageStatus.ToString(), _cashUnitType, "CASHBOX", null));
                            }

                            if (csov.OperationalStatus != BnrModules.OperationalStatus.OK)
                            {
                                BnrModules.Status moduleStatus = _device.Cashbox.Status;

                                List<BnrModules.Element.ElementStatus> mes = moduleStatus.Items.Where(x => x.OperationalStatus == BnrModules.OperationalStatus.NotWorking).Select(x => x).ToList();

                                foreach (BnrModules.Element.ElementStatus es in mes)
                                {
                                    _status.DevicePartStatusList.Add(new DevicePart(DevicePartType.Cashbox, enumhelpers.ToElementIDString(es.Id), (es.ErrorCode == null ? "" : es.ErrorCode.ToString()), _cashUnitType, "CASHBOX", null));
                                }
                            }
                        }
                        #endregion
                        #region loader
                        else if (obj is BnrModules.LoaderStatusOverview)
                        {
                            BnrModules.LoaderStatusOverview lsov = (BnrModules.LoaderStatusOverview)obj;

                            Helpers.Log.Log.WriteLine("INFO - LoaderStatusOverview<{0}>: {1}", lsov.GetType(), Helpers.Serializer.SerializerHelper.ToJSON(lsov));

                            // The loader number is its Id minus LOADER_CLASS, so an Id one above
                            // that class value gives LOADER1.
                            string loaderDesc = string.Format("LOADER{0}", lsov.Id - (uint)BnrModules.ModuleClass.LOADER_CLASS);

                            if (lsov.errorCode != BnrModuleErrorCode.WFS_SUCCESS)
                            {
                                _status.DevicePartStatusList.Add(new DevicePart("MODULE_STATUS", lsov.errorCode.ToString(), (lsov.errorCode != BnrModuleErrorCode.WFS_SUCCESS), _cashUnitType, loaderDesc));
                            }
                            else
                            {
                                if (lsov.billStorageStatus != BnrModules.BillStorageStatus.BillStorageStatusOK)
                                    _status.DevicePartStatusList.Add(new DevicePart(Helpers.ToType.Helper.ToErrorSeverity(lsov.billStorageStatus), "BILLSTORAGE_STATUS", lsov.billStorageStatus.ToString(), _cashUnitType, loaderDesc, null));

                                // Transport is reported only when it is not MediaInMouth. The main
                                // module, recycler and spine use the same rule.
                                if (lsov.billTransportStatus != BnrModules.Loader.BillTransportStatus.MediaInMouth)
                                    _status.DevicePartStatusList.Add(new DevicePart("BILLTRANSPORT_STATUS", lsov.billTransportStatus.ToString(), (lsov.billTransportStatus != BnrModules.Loader.BillTransportStatus.MediaInMouth), _cashUnitType, loaderDesc));

                                if (lsov.cashTypeStatus != BnrModules.CashTypeStatus.OK)
                                    _status.DevicePartStatusList.Add(new DevicePart("CASHTYPE_STATUS", lsov.cashTypeStatus.ToString(), (lsov.cashTypeStatus != BnrModules.CashTypeStatus.OK), _cashUnitType, loaderDesc));
                            }

                            if (lsov.OperationalStatus != BnrModules.OperationalStatus.OK)
                            {
                                // Loader and recycler status is fetched by module Id.
                                BnrModules.Status moduleStatus = _device.Loader(lsov.Id).Status;

                                List<BnrModules.Element.ElementStatus> mes = moduleStatus.Items.Where(x => x.OperationalStatus == BnrModules.OperationalStatus.NotWorking).Select(x => x).ToList();

                                foreach (BnrModules.Element.ElementStatus es in mes)
                                {
                                    _status.DevicePartStatusList.Add(new DevicePart(DevicePartType.Cashbox, enumhelpers.ToElementIDString(es.Id), (es.ErrorCode == null ? "" : es.ErrorCode.ToString()), _cashUnitType, loaderDesc, null));
                                }
                            }
                        }
                        #endregion
                        #region mainmodule
                        else if (obj is BnrModules.MainModuleStatusOverview)
                        {
                            BnrModules.MainModuleStatusOverview mmsov = (BnrModules.MainModuleStatusOverview)obj;

                            Helpers.Log.Log.WriteLine("INFO - MainModuleStatusOverview<{0}>: {1}", mmsov.GetType(), Helpers.Serializer.SerializerHelper.ToJSON(mmsov));

                            if (mmsov.errorCode != BnrModuleErrorCode.WFS_SUCCESS)
                            {
                                _status.DevicePartStatusList.Add(new DevicePart("MAINMODULE_STATUS", mmsov.errorCode.ToString(), (mmsov.errorCode != BnrModuleErrorCode.WFS_SUCCESS), _cashUnitType, "MAIN"));
                            }
                            else
                            {
                                if (mmsov.billTransportStatus != BnrModules.MainModule.BillTransportStatus.MediaInMouth)
                                    _status.DevicePartStatusList.Add(new DevicePart("BILLTRANSPORT_STATUS", mmsov.billTransportStatus.ToString(), (mmsov.billTransportStatus != BnrModules.MainModule.BillTransportStatus.MediaInMouth), _cashUnitType, "MAIN"));
                            }

                            if (mmsov.OperationalStatus != BnrModules.OperationalStatus.OK)
                            {
                                BnrModules.Status moduleStatus = _device.MainModule.Status;

                                List<BnrModules.Element.ElementStatus> mes = moduleStatus.Items.Where(x => x.OperationalStatus == BnrModules.OperationalStatus.NotWorking).Select(x => x).ToList();

                                foreach (BnrModules.Element.ElementStatus es in mes)
                                {
                                    _status.DevicePartStatusList.Add(new DevicePart(DevicePartType.Cashbox, enumhelpers.ToElementIDString(es.Id), (es.ErrorCode == null ? "" : es.ErrorCode.ToString()), _cashUnitType, "MAIN", null));
                                }
                            }
                        }
                        #endregion
                        #region recycler
                        else if (obj is BnrModules.RecyclerStatusOverview)
                        {
                            BnrModules.RecyclerStatusOverview rsov = (BnrModules.RecyclerStatusOverview)obj;
                            Helpers.Log.Log.WriteLine("INFO - RecyclerStatusOverview<{0}>: {1}", rsov.GetType(), Helpers.Serializer.SerializerHelper.ToJSON(rsov));

                            // Numbered the same way as loaders, relative to RECYCLER_CLASS.
                            string recyclerDesc = string.Format("RECYCLER{0}", rsov.Id - (uint)BnrModules.ModuleClass.RECYCLER_CLASS);
                            if (rsov.errorCode != BnrModuleErrorCode.WFS_SUCCESS)
                            {
                                _status.DevicePartStatusList.Add(new DevicePart("MODULE_STATUS", rsov.errorCode.ToString(), (rsov.errorCode != BnrModuleErrorCode.WFS_SUCCESS), _cashUnitType, recyclerDesc));
                            }
                            else
                            {
                                if (rsov.billStorageStatus != BnrModules.BillStorageStatus.BillStorageStatusOK)
                                    _status.DevicePartStatusList.Add(new DevicePart(Helpers.ToType.Helper.ToErrorSeverity(rsov.billStorageStatus), "BILLSTORAGE_STATUS", rsov.billStorageStatus.ToString(), _cashUnitType, recyclerDesc, null));

                                if (rsov.billTransportStatus != BnrModules.Recycler.BillTransportStatus.MediaInMouth)
                                    _status.DevicePartStatusList.Add(new DevicePart(DevicePartType.Recycler, "BILLTRANSPORT_STATUS", rsov.billTransportStatus.ToString(), _cashUnitType, recyclerDesc, null));

                                if (rsov.cashTypeStatus != BnrModules.CashTypeStatus.OK)
                                {
                                    _status.DevicePartStatusList.Add(new DevicePart("CASHTYPE_STATUS", rsov.cashTypeStatus.ToString(), (rsov.cashTypeStatus != BnrModules.CashTypeStatus.OK), _cashUnitType, recyclerDesc));
                                }
                            }

                            if (rsov.OperationalStatus != BnrModules.OperationalStatus.OK)
                            {
                                BnrModules.Status moduleStatus = _device.Recycler(rsov.Id).Status;

                                List<BnrModules.Element.ElementStatus> mes = moduleStatus.Items.Where(x => x.OperationalStatus == BnrModules.OperationalStatus.NotWorking).Select(x => x).ToList();

                                foreach (BnrModules.Element.ElementStatus es in mes)
                                {
                                    _status.DevicePartStatusList.Add(new DevicePart(DevicePartType.Cashbox, enumhelpers.ToElementIDString(es.Id), (es.ErrorCode == null ? "" : es.ErrorCode.ToString()), _cashUnitType, recyclerDesc, null));
                                }
                            }
                        }
                        #endregion
                        #region spine
                        else if (obj is BnrModules.SpineStatusOverview)
                        {
                            BnrModules.SpineStatusOverview ssov = (BnrModules.SpineStatusOverview)obj;
                            
                            Helpers.Log.Log.WriteLine("INFO - ModuleStatusOverview<{0}>: {1}", ssov.GetType(), Helpers.Serializer.SerializerHelper.ToJSON(ssov));

                            if (ssov.errorCode != BnrModuleErrorCode.WFS_SUCCESS)
                            {
                                _status.DevicePartStatusList.Add(new DevicePart("MODULE_STATUS", ssov.errorCode.ToString(), (ssov.errorCode != BnrModuleErrorCode.WFS_SUCCESS), _cashUnitType, "SPINE"));
                            }
                            else
                            {
                                if (ssov.billTransportStatus != BnrModules.Spine.BillTransportStatus.MediaInMouth)
                                    _status.DevicePartStatusList.Add(new DevicePart("BILLTRANSPORT_STATUS", ssov.billTransportStatus.ToString(), (ssov.billTransportStatus != BnrModules.Spine.BillTransportStatus.MediaInMouth), _cashUnitType, "SPINE"));
                            }

                            if (ssov.OperationalStatus != BnrModules.OperationalStatus.OK)
                            {
                                BnrModules.Status moduleStatus = _device.Spine.Status;

                                List<BnrModules.Element.ElementStatus> mes = moduleStatus.Items.Where(x => x.OperationalStatus == BnrModules.OperationalStatus.NotWorking).Select(x => x).ToList();

                                foreach (BnrModules.Element.ElementStatus es in mes)
                                {
                                    _status.DevicePartStatusList.Add(new DevicePart(DevicePartType.Cashbox, enumhelpers.ToElementIDString(es.Id), (es.ErrorCode == null ? "" : es.ErrorCode.ToString()), _cashUnitType, "SPINE", null));
                                }
                            }
                        }
                        #endregion
                        #region barcodereader
                        else if (obj is BnrModules.BarcodeReaderStatusOverview)
                        {
                            BnrModules.BarcodeReaderStatusOverview bcrsov = (BnrModules.BarcodeReaderStatusOverview)obj;

                            Helpers.Log.Log.WriteLine("INFO - BarcodeReaderStatusOverview<{0}>: {1}", bcrsov.GetType(), Helpers.Serializer.SerializerHelper.ToJSON(bcrsov));

                            if (bcrsov.errorCode != BnrModuleErrorCode.WFS_SUCCESS)
                            {
                                _status.DevicePartStatusList.Add(new DevicePart("MODULE_STATUS", bcrsov.errorCode.ToString(), (bcrsov.errorCode != BnrModuleErrorCode.WFS_SUCCESS), _cashUnitType, "BARCODEREADER"));
                            }
                        }
                        #endregion
                    }
                }
                // Parts with code NOTOPENED are removed once a refresh gets this far.
                _status.DevicePartStatusList.Remove("NOTOPENED", _cashUnitType);

                // The overall status follows the device status only while the dispenser is Active
                // or DispenserNotEmpty; otherwise it is NotOperational.
                if (status.DispenserStatus == DispenserStatus.Active || status.DispenserStatus == DispenserStatus.DispenserNotEmpty)
                    _status.Status = Helpers.ToType.Helper.ToLanviLinType(status.DeviceStatus);
                else
                    _status.Status = DeviceStatusCode.NotOperational;

                // RecoveryNeeded adds a RESETTING part; otherwise any RESETTING part is removed.
                if (status.DeviceStatus == BnrDeviceStatus.RecoveryNeeded)
                {
                    _status.DevicePartStatusList.Add(new DevicePart("RESETTING", "ERROR", true, _cashUnitType));

                    // A device that needs recovery is reset on a separate thread, so this status
                    // handler is not blocked by the reset's 60-second wait; one such reset at a
                    // time, so resets do not share the wait. Errors from the reset are only logged.
                    if (Interlocked.CompareExchange(ref _recoveryReset, 1, 0) == 0)
                        new Thread(() => { try { this.Reset(); } catch (Exception ex) { Helpers.Log.Log.WriteLine("Reset exception {0}", ex.Message); } finally { _recoveryReset = 0; } }).Start();
                }
                else _status.DevicePartStatusList.Remove("RESETTING", _cashUnitType);
            }
            catch (BnrApiException bae)
            {
                _status.Status = DeviceStatusCode.NotOperational;
                _status.DevicePartStatusList.Add(new DevicePart(bae.Code.ToString().ToUpper(), "ERROR", true, _cashUnitType));
            }
        }

        /// <summary>
        /// Sets cash type, lock state and thresholds on every logical unit of physical unit
        /// pcuName. With a route, the primary type is the first matching denomination variant, the
        /// secondary is the second variant if there is one, and the unit is unlocked. With null,
        /// the cash type stays, secondaries are cleared and the unit is locked. Low is written only
        /// when setMin is true; High is always written.
        /// </summary>
        private bool PrepareCashUnit4Route(CashRoute dr, string pcuName, Threshold lev, BnrCashUnit cuClone, bool setMin, XfsDenominationInfo[] denClone = null)
        {
            // Callers can pass their own denomination clone, so several calls read the same array.
            denClone = denClone == null ? (XfsDenominationInfo[])_device.Denominations.Clone() : denClone;
            // A non-empty name that matches no logical unit throws. An empty name changes nothing
            // and still returns true.
            bool logicalNotReassigned = !string.IsNullOrEmpty(pcuName);

            for (int i = 0; i < cuClone.LogicalCashUnits.Count; i++)
            {
                if (cuClone.LogicalCashUnits[i].PhysicalCashUnit.Name == pcuName)
                {
                    List<BnrCashType> cts = new List<BnrCashType>();

                    if (dr != null)
                    {
                        cts = denClone.Where(x => x.CashType.Value == dr.Denomination.Value && x.CashType.CurrencyCode == dr.Denomination.CurrencyCode).Select(x => x.CashType).ToList();

                        // Throws if no denomination variant matches the route.
                        cuClone.LogicalCashUnits[i].CashType = (BnrCashType)cts[0].Clone();
                    }

                    cuClone.LogicalCashUnits[i].SecondaryCashTypes.Clear();

                    if (cts.Count() > 1)
                        cuClone.LogicalCashUnits[i].SecondaryCashTypes.Add((BnrCashType)cts[1].Clone());

                    cuClone.LogicalCashUnits[i].PhysicalCashUnit.Locked = (dr == null);
                    if (setMin) 
                        cuClone.LogicalCashUnits[i].PhysicalCashUnit.Threshold.Low = lev.Low;
                    cuClone.LogicalCashUnits[i].PhysicalCashUnit.Threshold.High = lev.High;

                    logicalNotReassigned = false;
                }
            }

            if (logicalNotReassigned)
            {
                throw new Exception(string.Format("ERROR - the SetDenominationsRoute process has been aborted due to an error [ All recyclers have already been assigned. You can change the route of denomination [{0} {1}] or release an assigned recycler! ]", dr.Denomination.CurrencyCode, dr.Denomination.Value));
            }
            return !logicalNotReassigned;
        }


        /// <summary>
        /// Presents the dispensed notes. With waitUntiCashAvailable, it waits up to 100 s for a
        /// bill-taken event or any completion, whichever comes first, and fails only on timeout
        /// without checking the completion result. Otherwise it waits 30 s for a successful
        /// completion and, on failure, cancels the wait, retracts and rejects.
        /// </summary>
        private bool Present(bool waitUntiCashAvailable = false)
        {
            bool presentResult = true;

            // Cleared here, so only retract events from this present are counted.
            _retractAmount = 0;

            Helpers.Log.Log.WriteLine("INFO - the PRESENT (then RETRACT) process has invoked...");
            _autoResetEvent.Reset();
            _operationCompletedResult = BnrXfsErrorCode.NotUsed;
            // Both signals are reset before Present, so neither an old bill-taken event nor an old
            // completion ends the wait.
            _cashAvailabelEvent.Reset();
            _device.Present();

            Helpers.Log.Log.WriteLine("INFO - the PRESENT (then RETRACT) process has begun...");

            if (waitUntiCashAvailable)
            {
                // WaitAny returns the index of the first signal, or WaitTimeout after 100 s.
                int resultIndex = WaitHandle.WaitAny(new WaitHandle[] { _cashAvailabelEvent, _autoResetEvent }, 100000);

                if (resultIndex == WaitHandle.WaitTimeout) presentResult = false;
            }
            else
            {
                if (!_autoResetEvent.WaitOne(30000) || _operationCompletedResult != BnrXfsErrorCode.WFS_SUCCESS)
                {
                    Helpers.Log.Log.WriteLine(string.Format("ERROR - the PRESENT process has been aborted due to an error [{0}]", _operationCompletedResult));

                    // The steps run in order: cancel waiting, retract, reject. Each is waited on
                    // for 100 s, a failure is only logged, and the result is false in every case.
                    _autoResetEvent.Reset();
                    _operationCompletedResult = BnrXfsErrorCode.NotUsed;
                    _device.CancelWaitingCashTaken();

                    if (!_autoResetEvent.WaitOne(100000) || _operationCompletedResult != BnrXfsErrorCode.WFS_SUCCESS)
                    {
                        Helpers.Log.Log.WriteLine(string.Format("ERROR - the CANCEL_WAITING_CASH_TAKEN process has been aborted due to an error [{0}]", _operationCompletedResult));
                    }

                    _autoResetEvent.Reset();
                    _operationCompletedResult = BnrXfsErrorCode.NotUsed;
                    // Retract completions and bill-retracted events update _retractAmount during
                    // this step.
                    _device.Retract();

                    if (!_autoResetEvent.WaitOne(100000) || _operationCompletedResult != BnrXfsErrorCode.WFS_SUCCESS)
                    {
                        Helpers.Log.Log.WriteLine(string.Format("ERROR - the RETRACT process has been aborted due to an error [{0}]", _operationCompletedResult));
                    }

                    _autoResetEvent.Reset();
                    _operationCompletedResult = BnrXfsErrorCode.NotUsed;
                    _device.Reject();
                    
                    if (!_autoResetEvent.WaitOne(100000) || _operationCompletedResult != BnrXfsErrorCode.WFS_SUCCESS)
                    {
                        Helpers.Log.Log.WriteLine(string.Format("ERROR - the REJECT process has been aborted due to an error [{0}]", _operationCompletedResult));
                    }

                    Helpers.Log.Log.WriteLine(string.Format("ERROR - the PRESENT process has been aborted due to an error [{0}]", "CASH_HAS_NOT_TAKEN_BY_USER"));
                    presentResult = false;
                }
            }
            Helpers.Log.Log.WriteLine("INFO - the PRESENT (then RETRACT) process has been completed [present result: {0}];)", presentResult);
            return presentResult;
        }

        /// <summary>
        /// HELPER! Translates from cashUnits to cashUnit
        /// </summary>
        private CashUnit[] ReadCashUnit(BnrCashUnit cashUnits, XfsDenominationInfo[] denominations)
        {
            // Builds the public list from the caches: one entry per logical unit, plus a virtual
            // REx unit for each dispensable value that no recycler logical unit carries, sorted by
            // kind and then denomination. A real unit's route is NONE when the lowest variant of
            // its value is non-dispensable, BANKNOTES when its physical unit is locked, and
            // otherwise its mapped kind. Its count sums the logical units with the same value on
            // the same physical unit, and its thresholds come from Empty, Full, Full and Low.
            CashUnit[] result = null;

            // In setRoute manage denominations not yet configured
            // that denominations has not been configured... Deviceservice will assign them automatically to RE
            {
                // The currency of virtual units comes from the first denomination entry.
                string currencyCode = denominations.FirstOrDefault().CashType.CurrencyCode;

                // Devices route
                int[] den = denominations.
                    Where(x => x.Enabled == EnableDenomination.Dispensable).
                    OrderBy(x => x.CashType.Variant).
                    Select(x => x.CashType.Value).
                    Distinct().
                    ToArray();

                // Config route
                int[] cU = cashUnits.LogicalCashUnits.
                    Where(x => x.CuType == CashUnitInfoType.WFS_INFO_CASH_CU_LOGICAL && x.CuKind == BnrCashUnitKind.RECYCLER).
                    OrderBy(x => x.CashType.Variant).
                    Select(x => x.CashType.Value).
                    Distinct().
                    ToArray();

                // Example: dispensable values 500, 1000 and 2000, with recyclers carrying 500 and
                // 1000, give one virtual unit for 2000 with a count of 0.
                int[] exc = den.Except(cU).ToArray();

                // Virtual units are not physical and have zero thresholds. Their route is NONE
                // only when the lowest variant of the value is non-dispensable.
                result = exc.Select(x => new CashUnit()
                {
                    Currency = new Currency(currencyCode, 0),
                    Denomination = new Denomination(x, 0, new DenominationItem[] { new DenominationItem(0, 0) }),
                    Kind = CashUnitKind.REJECT,
                    IsPhysical = false,
                    Name = "REx",
                    Route = (denominations.Where(y => y.CashType.Value == x).OrderBy(y => y.CashType.Variant).FirstOrDefault().Enabled == EnableDenomination.NonDispensable ? CashUnitKind.NONE : CashUnitKind.BANKNOTES),
                    Status = CashUnitStatus.OK,
                    Threshold = new Threshold(0, 0, 0, 0),
                    Type = _cashUnitType,
                    UnitId = 0
                }).ToArray();


            }

            // Read for Rejects, Recyclers
            return cashUnits.LogicalCashUnits.
                Where(x => x.CuType == CashUnitInfoType.WFS_INFO_CASH_CU_LOGICAL).
                OrderBy(x => x.CashType.Variant).
                Select(x => new CashUnit()
                {
                    Currency = new Currency(x.CashType.CurrencyCode, 0),
                    Denomination = new Denomination(x.CashType.Value, 0, new DenominationItem[] { new DenominationItem(cashUnits.LogicalCashUnits.Where(y => y.CuType == CashUnitInfoType.WFS_INFO_CASH_CU_LOGICAL && y.CashType.Value == x.CashType.Value && y.PhysicalCashUnit.Name == x.PhysicalCashUnit.Name).Sum(y => y.Count), x.Number) }),
                    Kind = Helpers.ToType.Helper.ToLanviLinType(x.CuKind),
                    IsPhysical = true,
                    Name = x.PhysicalCashUnit.Name,
                    Route = (denominations.Where(y=>y.CashType.Value == x.CashType.Value).OrderBy(y => y.CashType.Variant).FirstOrDefault().Enabled == EnableDenomination.NonDispensable ? CashUnitKind.NONE : x.PhysicalCashUnit.Locked ? CashUnitKind.BANKNOTES : Helpers.ToType.Helper.ToLanviLinType(x.CuKind)),
                    Status = Helpers.ToType.Helper.ToLanviLinType(x.PhysicalCashUnit.Status),
                    Threshold = new Threshold(x.PhysicalCashUnit.Threshold.Empty, x.PhysicalCashUnit.Threshold.Full, x.PhysicalCashUnit.Threshold.Full, x.PhysicalCashUnit.Threshold.Low),
                    Type = _cashUnitType,
                    UnitId = x.Number
                }).Concat(result).
                OrderBy(x => x.Kind).
                ThenBy(x => x.Denomination.Amount).ToArray();
        }

        /// <summary>
        /// Returns the levels that conflict with the REJECT-routed units of their value. A minimum
        /// must be at most the summed High, and a maximum at least the summed Low. Example: a
        /// minimum of 80 over Highs of 50 and 20 is inconsistent.
        /// </summary>
        private CashLevel[] ReadInconsistentLevel(CashLevel[] denominationsLevel, bool checkMin)
        {
            CashUnit[] cashUnits = CashUnits;

            List<CashLevel> inconsistentLevels = new List<CashLevel>();

            foreach (CashLevel lev in denominationsLevel)
            {
                List<CashUnit> localCU = cashUnits.Where(x => x.Denomination.Amount == lev.Denomination.Value && x.Route == CashUnitKind.REJECT).ToList();

                bool isInconsistentDenominationLevel = (checkMin) ?
                    lev.Level <= localCU.Sum(x => x.Threshold.High) :
                    lev.Level >= localCU.Sum(x => x.Threshold.Low);

                if (!isInconsistentDenominationLevel)
                    inconsistentLevels.Add(lev);
            }
            return inconsistentLevels.ToArray();
        }

        /// <summary>
        /// Returns the levels whose value has no cash unit on the given route. REx units, routed
        /// NONE or BANKNOTES, never count for REJECT.
        /// </summary>
        private CashLevel[] ReadUnverifiedRoute(CashLevel[] denominationsLevel, CashUnitKind specifiedCUK)
        {
            CashUnit[] cashUnits = CashUnits;

            List<CashLevel> notRecycling = new List<CashLevel>();

            foreach (CashLevel lev in denominationsLevel)
            {
                int cashUnitCount = cashUnits.Count(x => x.Denomination.Amount == lev.Denomination.Value && x.Route == specifiedCUK);

                if (cashUnitCount == 0) notRecycling.Add(lev);
            }

            return notRecycling.ToArray();
        }
        
        /// <summary>
        /// Re-plans recycler assignment for requested maximum levels. Each REJECT-routed unit of a
        /// requested value is classed as over High or over Full against its level. Modules are then
        /// chosen to hold each level, unneeded ones are released, and the plan is written into
        /// cuClone through PrepareCashUnit4Route.
        /// </summary>
        private bool RedistributeRouting(CashLevel[] denominationsLevel, BnrCashUnit cuClone)
        {
            // rejects holds REJECT-routed units whose value is not requested; sharedRejects holds
            // those whose value is.
            CashUnit[] rejects = RetrieveCashUnits(denominationsLevel, CashUnitKind.REJECT);
            CashUnit[] sharedRejects = RetrieveCashUnits(denominationsLevel, CashUnitKind.REJECT, true);

            Dictionary<CashUnit, CashLevel> overFull = new Dictionary<CashUnit, CashLevel>();
            Dictionary<CashUnit, CashLevel> overHigh = new Dictionary<CashUnit, CashLevel>();

            Module[] modules = ExtendedModules;

            foreach (CashLevel dL in denominationsLevel)
            {
                List<CashUnit> toNormalizeCU = sharedRejects.Where(x => x.Denomination.Amount == dL.Denomination.Value).ToList();
               
                // Every unit of the value is classed alike. Below the summed High means over High.
                // Otherwise, when exactly one unit has Full of at least the level and the summed
                // High differs from the level, it is also over High. Otherwise, a level above the
                // summed High or the summed Full means over Full. A level meeting none of these
                // leaves its units out.
                if (dL.Level < toNormalizeCU.Sum(t => t.Threshold.High))
                {
                    foreach (CashUnit cU in toNormalizeCU)
                        overHigh[cU] = dL;
                }
                else
                {
                    if (toNormalizeCU.Count(x => x.Threshold.Full >= dL.Level) == 1 && toNormalizeCU.Sum(x => x.Threshold.High) != dL.Level)
                    {
                        foreach (CashUnit cU in toNormalizeCU)
                            overHigh[cU] = dL;
                    }
                    else if (dL.Level > toNormalizeCU.Sum(t => t.Threshold.High) || dL.Level > toNormalizeCU.Sum(t => t.Threshold.Full))
                    {
                        foreach (CashUnit cU in toNormalizeCU)
                            overFull[cU] = dL;
                    }
                }
            }

            // Counts dictionary entries, one per unit. Each module prepared below lowers the
            // count, and anything left afterwards throws.
            int overflowHigh = overFull.Count() + overHigh.Count();

            List<Module> toAccomodateRoute = new List<Module>();
            List<Module> toRemakeRoute = new List<Module>();
            List<CashUnit> unusedRejectCashUnits = new List<CashUnit>();

            if (overFull.Count() > 0)
            {
                // Distinct positive module capabilities, smallest first. Indexing the first throws
                // if no module has a positive capability.
                List<int> levels = modules.Where(x => x.Capability > 0).OrderBy(x => x.Capability).Select(x => x.Capability).Distinct().ToList();
                // A unit can host overflow only when its DeltaFull exceeds the smallest
                // capability. When the request has no more levels than there are shared units, the
                // shared units are used instead.
                unusedRejectCashUnits = rejects.Where(x => x.Threshold.DeltaFull > levels[0]).ToList();
                // just in case rejects are less than levels
                unusedRejectCashUnits = denominationsLevel.Count() <= sharedRejects.Count() ? sharedRejects.Where(x => x.Threshold.DeltaFull > levels[0]).ToList() : unusedRejectCashUnits;               

                // Each over Full unit is handled with its level. A shortfall of zero or less puts
                // the level on that value's smallest module. Otherwise a unit whose spare
                // DeltaFull covers the shortfall hosts it. Failing that, free REJECT modules and
                // then the value's own modules are filled up to the level, if their total
                // capability allows.
                for (int j = 0; j < overFull.Keys.Count(); j++)
                {
                    CashUnit cU = overFull.Keys.ElementAt(j);
                    CashLevel cL = overFull[cU];
                    
                    // The shortfall is the level minus the summed High of the over Full units of
                    // the same value.
                    int levelDelta = cL.Level - overFull.Keys.Where(x => x.Denomination.Amount == cL.Denomination.Value).Sum(x => x.Threshold.High);

                    List<CashUnit> toIncreaseCUs = unusedRejectCashUnits.Where(x => x.Threshold.DeltaFull > 0).OrderBy(x => x.Threshold.DeltaFull).ToList();

                    if (levelDelta <= 0)
                    {
                        Module module = modules.Where(x => x.CashType != null && x.CashType.Value == cU.Denomination.Amount).OrderBy(x => x.Capability).FirstOrDefault();
                        module.Threshold = new Threshold(0, 0, cL.Level, 0);
                        toAccomodateRoute.Add(module);
                    }
                    else if (toIncreaseCUs.Count > 0 && toIncreaseCUs.Sum(x => x.Threshold.DeltaFull) >= levelDelta)
                    {
                        // Hosts the level on the module whose physical unit name matches the first
                        // candidate.
                        Module module = modules.Where(x => x.PCUName == toIncreaseCUs.First().Name).FirstOrDefault();
                        module.Threshold = new Threshold(0, 0, cL.Level, 0);
                        toAccomodateRoute.Add(module);
                    }
                    else
                    {
                        Module[] denominationModules = modules.Where(x => x.CashType != null && x.CashType.Value == cU.Denomination.Amount && x.Kind == CashUnitKind.REJECT).ToArray();
                        int capSum = denominationModules.Sum(x => x.Capability);

                        Module[] availableModules = modules.Where(x => x.CashType == null && x.Kind == CashUnitKind.REJECT).ToArray();

                        if (((capSum + availableModules.Sum(x => x.Capability)) - cL.Level) >= 0)
                        {
                            // Modules reached after the level is fully assigned are still listed,
                            // with a level of zero.
                            int toAssign = cL.Level;
                            foreach (Module m in availableModules)
                            {
                                if (toAssign < 0) continue;

                                int capToBeSet = (m.Capability > toAssign) ? toAssign : m.Capability;

                                m.Threshold = new Threshold(0, 0, capToBeSet, 0);
                                m.CashType = new CashType(cL.Denomination.CurrencyCode, cL.Denomination.Value);
                                toAccomodateRoute.Add(m);
                                toAssign -= capToBeSet;

                            }
                            foreach (Module m in denominationModules)
                            {
                                if (toAssign < 0) continue;

                                int capToBeSet = (m.Capability > toAssign) ? toAssign : m.Capability;

                                m.Threshold = new Threshold(0, 0, capToBeSet, 0);
                                m.CashType = new CashType(cL.Denomination.CurrencyCode, cL.Denomination.Value);
                                toAccomodateRoute.Add(m);
                                toAssign -= capToBeSet;
                            }
                        }
                    }
                }
            }

            if (overHigh.Count() > 0)
            {
                int i = 0;

                while (i < overHigh.Keys.Count())
                {
                    CashUnit cU = overHigh.Keys.ElementAt(i);
                    CashLevel dL = overHigh[cU];

                    int toLocate = dL.Level;

                    // Skips a value that is already placed, so a value with several units is
                    // planned once.
                    if (toAccomodateRoute.Where(x => x.CashType.Value == dL.Denomination.Value).Count() > 0) { i++; continue;}

                    // The first module of the value that can hold the whole level takes all of it.
                    // The rest of that value's modules, smallest first, take what remains, and any
                    // left with zero are released. Example: level 50 with modules of 30 and 100
                    // puts 50 on the 100 and releases the 30; level 120 gives 30 and 90.
                    Module moduleAssigning = modules.Where(x => x.CashType != null && x.CashType.Value == cU.Denomination.Amount && x.Capability >= toLocate).FirstOrDefault();

                    Module[] tobeAssigned = modules.Where(x => x.CashType != null && x.CashType.Value == cU.Denomination.Amount).OrderBy(x => x.Capability).ToArray();

                    if (moduleAssigning != null)
                    {
                        moduleAssigning.Threshold = new Threshold(0, 0, toLocate, 0);
                        toAccomodateRoute.Add(moduleAssigning);
                        toLocate = 0;
                    }

                    foreach (Module m in tobeAssigned)
                    {
                        if (moduleAssigning == m) continue;

                        int capToBeSet = (m.Capability <= toLocate) ? m.Capability : toLocate;

                        m.Threshold = new Threshold(0, 0, capToBeSet, 0);

                        if (capToBeSet > 0)
                            toAccomodateRoute.Add(m);
                        else
                            toRemakeRoute.Add(m);
                        toLocate = (toLocate > 0) ? toLocate - capToBeSet : 0;
                    }
                    i++;
                }
            }

            // Released modules are locked with zero thresholds. Kept modules get their route and
            // High from the plan, while Low stays as it was.
            bool needsAssignment = (overflowHigh > 0);

            if (needsAssignment)
            {
                // Released and kept modules all read this one denomination clone.
                XfsDenominationInfo[] denominations = (XfsDenominationInfo[])_device.Denominations.Clone();

                foreach (Module m in toRemakeRoute)
                {
                    PrepareCashUnit4Route(null, m.PCUName, new Threshold(0, 0, 0, 0), cuClone, true, denominations);
                    overflowHigh--;
                }

                foreach (Module m in toAccomodateRoute)
                {
                    CashType ct = new CashType(m.CashType.CurrencyCode, m.CashType.Value);
                    CashRoute cr = new CashRoute(ct, CashUnitKind.REJECT);
                    PrepareCashUnit4Route(cr, m.PCUName, m.Threshold, cuClone, false, denominations);
                    overflowHigh--;
                }
            }

            // Throws only when fewer modules were prepared than units were flagged. The message
            // lists the over Full levels.
            if (overflowHigh > 0 && (overFull.Keys.Count > 0 || overHigh.Keys.Count > 0))
            {
                throw new ArgumentException(string.Format("Unable to set configuration level for NOTE(s) [{0}], not enough capacity available on RECYCLERS ", Helpers.ToType.Helper.ToText(overFull.Values.ToArray())));
            }

            // True when any unit was flagged, which tells SetDenominationMaxLevel to push cuClone.
            return (needsAssignment || toRemakeRoute.Count() > 0);
        }

        /// <summary>
        /// HELPER! Retrieves cashUnits, based upon the selected kind, non necessarily in 1-1 relation with <denominations,cashUnit>
        /// </summary>
        /// <param name="identicalCU">to retrieve cashUnits which are listed in the CashLevels array instead of those which are not</param>
        private CashUnit[] RetrieveCashUnits(CashLevel[] denominationsLevel, CashUnitKind specifiedCUK, bool identicalCU = false)
        {
            // All units of one value are returned. A value that appears in the request counts
            // once, however many entries it has.
            CashUnit[] cashUnits = CashUnits;

            List<CashUnit> result = new List<CashUnit>();
            foreach (CashUnit unit in cashUnits.Where(x => x.Route == specifiedCUK))
            {
                var rs = denominationsLevel.Where(x => x.Denomination.Value == unit.Denomination.Amount);
                if((!identicalCU && rs.Count() == 0) || (identicalCU && rs.Count() > 0))
                    result.Add(unit);
            }

            return result.ToArray();
        }

        #endregion

        /// <summary>
        /// Lists every main module component except the last. Each is named by its Id cast to the
        /// id enum aliased at the top of the file, with its version as text. With no components,
        /// the loop does not run.
        /// </summary>
        public override DeviceFirmware[] GetFirmwareList()
        {
            List<DeviceFirmware> firmwareList = new List<DeviceFirmware>();

            for(int i = 0; i < (_device.MainModule.Identification.Components.Count() - 1); i++)
            {
                BnrModules.Component component = _device.MainModule.Identification.Components[i];
                firmwareList.Add(new DeviceFirmware((BNR)component.Id + "", Helpers.ToType.Helper.ToText(component.Version), _cashUnitType));
            }

            return firmwareList.ToArray();
        }
    }
}
