/*
 * Drives a note recycler through an SCRDriver instance and exposes it as a SingleDevice. Open
 * starts a background worker that finds the device on a fixed port, starts polling, sends setup
 * and loads the note table, then sleeps until a communication error or Close wakes it. The
 * driver's static status and intermediate events feed back into this object: status updates
 * rebuild _status, and the IDLING event releases the waits in Dispense, Empty and Cancel.
 * CashUnits is rebuilt from the driver's note table on every read, and the dispense and empty
 * loops work from one such snapshot.
 */
using Fennerex.Components.Diagnostics;
using Fennerex.Utility.Platform;
using Helpers.DispenseAlgorithmHelper;
using Newtonsoft.Json;
using SCRLib;
using SCRLib.classes;
using BRITEVEX.dotnet.device;
using BRITEVEX.dotnet.device.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Log = Helpers.Log;
using ThreadState = System.Threading.ThreadState;

namespace RALTAVIK.dotnet.driver
{
    public sealed class Device : SingleDevice, IDisposable
    {
        /// <summary>
        /// Set to Note by the constructor and never changed; it tags every DevicePart added and
        /// every event raised, and selects which parts RemoveAllCashType clears.
        /// </summary>
        private CashUnitType _cashUnitType;
        /// <summary>
        /// A new Thread object is created by StartThreadDevice each time the state is Stopped; the
        /// previous one is not reused.
        /// </summary>
        private Thread _threadDevice;
        /// <summary>
        /// Shared by the worker, the driver's status callback and callers of DeviceStatus. It
        /// starts as UNAVAILABLE and becomes OK only after a successful DeviceInit or an online
        /// status update.
        /// </summary>
        private DeviceStatus _status;
        private SCRDriver _device;

        #region MAIN PROPERTY

        /// <summary>
        /// Built fresh on each read from the type and serial number stored by DeviceInit; any
        /// exception while building it gives null instead of propagating.
        /// </summary>
        public override BRITEVEX.dotnet.device.Identification Identification
        {
            get
            {
                try
                {
                    return new BRITEVEX.dotnet.device.Identification(this.SCRDeviceType, this.SCRDeviceSerialNumber);
                }
                catch
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// DeviceInit sets this to null at the start of each open attempt and fills it only when
        /// discovery succeeds.
        /// </summary>
        public string SCRDeviceType { get; private set; }
        public string SCRDeviceSerialNumber { get; private set; }
        /// <summary>
        /// Nothing is cached: each read queries the driver's note table again, so a caller that
        /// needs one consistent view keeps a local copy, as Dispense(int, string, ...) does.
        /// </summary>
        public override CashUnit[] CashUnits { get => ReadNoteTable(); }


        /// <summary>
        /// Each note-table row gives two entries: a physical one holding the recycler Level and a
        /// non-physical one holding the Cashbox count for the same channel. The whole result is
        /// null unless _status is OK.
        /// </summary>
        private CashUnit[] ReadNoteTable()
        {
            if (_status.Status != DeviceStatusCode.OK)
                return null;

            CashUnit[] tmpCashUnits = null;

            // Route is Reject for inhibited channels, Recycler for recycling ones and
            // UnsortedCashbox otherwise, while Kind is Recycler for every row here, so the filters
            // in Denominate, Dispense and Empty select on Route, not Kind.
            tmpCashUnits = _device.NoteTable.Select(x => new CashUnit()
            {
                Name = "RE" + x.Channel,
                Route = x.IsInhibit ? CashUnitKind.Reject : (x.IsRecycling ? CashUnitKind.Recycler : CashUnitKind.UnsortedCashbox),
                Type = CashUnitType.Note,
                Currency = new Currency(x.ISOCode, 0),
                IsPhysical = true,
                Denomination = new Denomination(x.Value, 0, new DenominationItem[] { new DenominationItem(x.Level, x.Value) }),
                Threshold = new Threshold(0, (x.IsRecycling ? x.MaxLevel : 0), (x.IsRecycling ? x.MaxLevel : 0), (x.IsRecycling ? x.FloatLevel : 0)),
                Status = CashUnitStatus.OK,
                Kind = CashUnitKind.Recycler,
                UnitId = x.Channel
            }).ToArray();

            CashUnit[] tmpCashBoxes = null;

            // Second pass over the same rows: every entry here has the UnsortedCashbox route and
            // IsPhysical false, so the Route == Recycler filters elsewhere never pick it up.
            tmpCashBoxes = _device.NoteTable.Select(x => new CashUnit()
            {
                Name = "CB" + x.Channel,
                Route = CashUnitKind.UnsortedCashbox,
                Type = CashUnitType.Note,
                Currency = new Currency(x.ISOCode, 0),
                IsPhysical = false,
                Denomination = new Denomination(x.Value, 0, new DenominationItem[] { new DenominationItem(x.Cashbox, x.Value) }),
                Threshold = new Threshold(0, 0, 0, 0),
                Status = CashUnitStatus.OK,
                Kind = CashUnitKind.UnsortedCashbox,
                UnitId = x.Channel
            }).ToArray();


            // Entries are grouped by Kind in the enum's order and sorted by amount within each
            // group. Example: rows for 5 and 20 give four entries; each Kind group lists the 5
            // before the 20.
            return tmpCashUnits.Concat(tmpCashBoxes).OrderBy(x => x.Kind).ThenBy(x => x.Denomination.Amount).ToArray();
        }

        public override DeviceStatus DeviceStatus
        {
            get
            {
                return _status;
            }
        }

        public override bool IsOpened
        {
            get
            {
                return _isOpened;
            }
        }

        /// <summary>
        /// A new array is returned on each read, with FAST_COUNTER_RESET as its only feature.
        /// </summary>
        public override DeviceFeature[] DeviceFeatureList
        {
            get
            {
                return new DeviceFeature[]
                {
                    new DeviceFeature() { Capability = DeviceFeature.FeautureType.FAST_COUNTER_RESET }
                };
            }
        }

        #endregion

        #region METHOD

        /// <summary>
        /// The cancel flag is read by Dispense and Empty while they wait. IDLING sets
        /// _cancelCompletedEvent while the flag is set, and this method waits for it for up to
        /// 10000 ms. The device is disabled and the flag cleared whether or not that wait succeeds.
        /// </summary>
        public override void Cancel()
        {
            Log.Log.WriteLine("INFO - the CANCEL process has begun...");

            // Only a busy device gets the cancel handshake; an idle one is disabled straight away.
            if (_device.IsBusy())
            {
                // The reset clears a signal left by an earlier IDLING before the flag is raised,
                // so only an IDLING seen after this point can end the wait.
                _cancelCompletedEvent.Reset();
                _cancelRequest = true;
                // The result of the wait only chooses whether the abort is logged; the steps below
                // run either way.
                if (!_cancelCompletedEvent.WaitOne(TimeoutOperationTable[OperationType.CANCEL_CMD]))
                {
                    Log.Log.WriteLine("INFO - the CANCEL process has aborted");
                }
            }

            _device.DeviceDisable();
            _cancelRequest = false;
            Log.Log.WriteLine("INFO - the CANCEL process has been completed ;)");
        }

        /// <summary>
        /// Marks the operation as CASH_IN, so escrow-to-store events are reported as CASH_IN until
        /// CashInEnd. DeviceEnable receives true only for REJECTED_CASHBOX mode. If it returns
        /// false, an exception is thrown and _operationType stays CASH_IN.
        /// </summary>
        public override void CashIn(CashInMode cashInMode = CashInMode.UNSORTED_CASHBOX)
        {
            _operationType = OperationType.CASH_IN;
            Log.Log.WriteLine($"INFO - the CASHIN process has begun [cashInMode={cashInMode.ToString()}] ...");
            if (!_device.DeviceEnable(cashInMode == CashInMode.REJECTED_CASHBOX))
                throw new Exception("CashIn exception");

            Log.Log.WriteLine("INFO - the CASHIN process has been completed ;)");
        }

        /// <summary>
        /// Only clears the operation type; the device is not disabled here.
        /// </summary>
        public override void CashInEnd()
        {
            _operationType = OperationType.NONE;
        }

        /// <summary>
        /// Does nothing; enabling the device is done in CashIn.
        /// </summary>
        public override void CashInStart()
        {

        }

        /// <summary>
        /// The port is closed before the worker is stopped, and _isOpened is cleared only after
        /// StopThreadDevice returns.
        /// </summary>
        public override void Close()
        {
            _device.Close();
            StopThreadDevice();
            _isOpened = false;
        }

        /// <summary>
        /// The denominations argument is not read; the driver's cashbox counters are reset as a
        /// whole.
        /// </summary>
        public override void CounterReset(CashType[] denominations)
        {
            Log.Log.WriteLine("INFO - the COUNTERRESET process has begun...");

            //cash counters
            _device.ResetCashbox();

            Log.Log.WriteLine("INFO - the COUNTERRESET process has been completed ;)");
        }

        /// <summary>
        /// Compares each requested count with the FloatLevel of the first recycler of that amount
        /// and reports the shortfall. Example: 10 notes of 20 against a FloatLevel of 6 gives 4;
        /// with FloatLevel 12 the result is -2 and the final filter drops it. A denomination with
        /// no recycler, or only recyclers with FloatLevel 0, is reported in full.
        /// </summary>
        public override void Denominate(CashCount[] toDispense, out CashCount[] notDispensable)
        {
            Log.Log.WriteLine("INFO - the DENOMINATE process has begun...");

            List<CashCount> tmpNotDispensable = new List<CashCount>();
            // CashUnits is read once here; the Route filter leaves only the recycler entries,
            // never the cashbox ones.
            List<CashUnit> floadCashUnits = CashUnits.Where(x => x.Route == CashUnitKind.Recycler).ToList();

            foreach (var note in toDispense)
            {
                var cu = floadCashUnits.Where(x => x.Denomination.Amount == note.Denomination.Value && x.FloatLevel > 0).FirstOrDefault();
                if (cu == null)
                {
                    tmpNotDispensable.Add(new CashCount(note.Denomination, note.Count));
                }
                else
                {
                    tmpNotDispensable.Add(new CashCount(note.Denomination, note.Count - cu.FloatLevel));
                }

            }

            // Entries with a count of zero or below, which the recyclers can cover, are left out
            // of the result.
            notDispensable = tmpNotDispensable.Where(x => x.Count > 0).ToArray();
            Log.Log.WriteLine("INFO - the DENOMINATE process has been completed ;)");
        }

        /// <summary>
        /// Every requested entry starts as not dispensed. Denominations are handled largest first,
        /// one driver command each, and each handled entry is replaced by its remainder. Entries
        /// never reached, because of a break or an exception, keep their full counts. Exceptions
        /// are logged and not rethrown, so callers learn of a failure only from notDispensed.
        /// </summary>
        public override void Dispense(CashCount[] toDispense, out CashCount[] notDispensed)
        {
            Log.Log.WriteLine("INFO - DISPENSE process has begun...");
            bool cancelRequested = false;
            _operationType = OperationType.DISPENSE;
            List<CashCount> tmpNotDispensed = new List<CashCount>();
            // The copy means that entries skipped or never reached still report their full
            // requested counts.
            foreach (var note in toDispense)
                tmpNotDispensed.Add(new CashCount(note.Denomination, note.Count));

            try
            {
                List<CashUnit> floadCashUnits = CashUnits.Where(x => x.Route == CashUnitKind.Recycler).ToList();
                // Zero counts are skipped but stay in the result with a count of 0.
                foreach (var note in toDispense.Where(x => x.Count > 0).OrderByDescending(x => x.Denomination.Value))
                {
                    // Reset before the command so that an IDLING from the previous denomination
                    // cannot satisfy this wait.
                    _operationCompletedEvent.Reset();
                    _device.DispenseBills(note.Denomination.Value, note.Count);
                    // This waits for IDLING from the device event handler for up to 120000
                    // ms. A timeout or a pending cancel stops the dispense on the device and ends
                    // the loop after this denomination's count is updated.
                    if (!_operationCompletedEvent.WaitOne(TimeoutOperationTable[_operationType]) || _cancelRequest)
                    {
                        Log.Log.WriteLine("_operationCompletedEvent TIMEOUT");
                        _device.CancelDispense();
                        cancelRequested = true;
                    }

                    // The summary is read even after a timeout or cancel, so the remainder
                    // reflects the notes actually moved before the stop.
                    var summary = _device.GetLastCashMovementSummartReport();
                    // GetIndexNote is treated as 1-based, so one is subtracted to index
                    // recyclerNoteValueCount. Example: 5 notes of 50 requested and 3 counted at
                    // that index leave 2 not dispensed.
                    int index = _device.GetIndexNote(note.Denomination.Value) - 1;
                    // The entry is found by Denomination equality, removed and added again, so it
                    // moves to the end of the list; the output order therefore follows the order
                    // of processing.
                    CashCount toRemove = tmpNotDispensed.Find(x => x.Denomination == note.Denomination);
                    tmpNotDispensed.Remove(toRemove);
                    tmpNotDispensed.Add(new CashCount(note.Denomination, note.Count - summary.recyclerNoteValueCount[index]));

                    if (cancelRequested)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Log.WriteLine(String.Format("ERROR - the DISPENSE process exception [{0}]", e.Message.ToString()));
            }

            notDispensed = tmpNotDispensed.ToArray();

            Log.Log.WriteLine("INFO - the DISPENSE process has been completed ;)");
        }

        /// <summary>
        /// The force flag is ignored; the call goes to the overload without it.
        /// </summary>
        public override void Dispense(int amount, string currency, bool force, out int notDispensed)
        {
            Dispense(amount, currency, out notDispensed);
        }

        /// <summary>
        /// DispenseAlgorithmHelper.ToOptimized turns the amount into note counts and sets the
        /// starting notDispensed through its out parameter. The value of the notes the count-based
        /// Dispense fails to deliver is then added. Example: amount 130, helper leaves 10
        /// unplanned, one planned 20 note is not delivered, so notDispensed becomes 10 + 1 * 20 =
        /// 30.
        /// </summary>
        public override void Dispense(int amount, string currency, out int notDispensed)
        {
            _operationType = OperationType.DISPENSE;
            Log.Log.WriteLine("INFO - the DISPENSE process has begun...");

            // One snapshot is passed to the helper, so it works from a single read of the note
            // table.
            var cashUnits = CashUnits;
            var toDispense = DispenseAlgorithmHelper.ToOptimized(cashUnits, amount, currency, out notDispensed);

            // This initial value is replaced by the out argument of the call below.
            CashCount[] notDispensedCC = new CashCount[] { };
            Dispense(DispenseAlgorithmHelper.ToCashCount(toDispense).ToArray(), out notDispensedCC);
            notDispensed += notDispensedCC.Sum(x => x.Count * x.Denomination.Value);

            Log.Log.WriteLine("INFO - the DISPENSE process has been completed ;)");
        }

        /// <summary>
        /// Moves notes out of the physical recyclers with one FloatBills call per unit. With
        /// toFloat the count sent is FloatLevel minus Min; without it the fixed count 127 is sent.
        /// The denominations argument is not read. The note table is refreshed at the end even if
        /// the loop was interrupted.
        /// </summary>
        public override void Empty(bool toFloat, CashType[] denominations)
        {
            Log.Log.WriteLine("INFO - the EMPTY process has begun...");

            _operationType = OperationType.EMPTY;
            bool interrupt = false;
            List<CashUnit> floadCashUnits = CashUnits.Where(x => x.Route == CashUnitKind.Recycler && x.IsPhysical).ToList();

            // With toFloat only units above Min qualify; without it any unit holding notes
            // qualifies. Example: FloatLevel 30 and Min 10 with toFloat sends 20.
            foreach (var note in floadCashUnits.Where(x => x.FloatLevel > x.Min || (!toFloat && x.FloatLevel > 0)))
            {
                _operationCompletedEvent.Reset();
                _device.FloatBills(note.Denomination.Amount, (toFloat ? (note.FloatLevel - note.Min) : 127));
                // Same wait as in Dispense, using the EMPTY timeout of 120000 ms; a timeout or a
                // pending cancel stops the device and ends the loop.
                if (!_operationCompletedEvent.WaitOne(TimeoutOperationTable[_operationType]) || _cancelRequest)
                {
                    Log.Log.WriteLine("_operationCompletedEvent TIMEOUT");
                    _device.CancelDispense();
                    interrupt = true;
                }

                if (interrupt)
                {
                    break;
                }
            }

            // The refresh makes the next CashUnits read show the levels after the notes were
            // moved.
            UpdateNoteTable();

            Log.Log.WriteLine("INFO - the EMPTY process has been completed ;)");
        }

        /// <summary>
        /// Returns once the worker has been started, not once the device is open. IsOpened and
        /// DeviceStatus report the outcome later, and a failed open only shows up in the worker's
        /// log.
        /// </summary>
        public override void Open()
        {
            Log.Log.WriteLine("INFO - the OPEN process has begun...");
            StartThreadDevice();
        }

        /// <summary>
        /// A worker is started only from the Stopped state; any other state is logged and nothing
        /// is thrown.
        /// </summary>
        private void StartThreadDevice()
        {
            if (_threadDeviceState == ThreadState.Stopped)
            {
                _threadDevice = new Thread(new ThreadStart(ThreadDevice));
                _threadDevice.IsBackground = true; // an open device does not keep the process alive
                _threadDevice.Start();
                Log.Log.WriteLine("ThreadDevice started");
            }
            else
            {
                Log.Log.WriteLine(LogLevel.ERROR, "Start Device Thread request non executed [threadDeviceState={0}]", _threadDeviceState.ToString());
            }

        }
        /// <summary>
        /// The state must be changed before Set. Otherwise the worker would wake, see Running, and
        /// open the device again. The join waits at most 2000 ms. With no worker running, nothing is
        /// done, so a later Open still starts one.
        /// </summary>
        private void StopThreadDevice()
        {
            Log.Log.WriteLine("INFO - StopThreadDevice");
            if (_threadDeviceState == ThreadState.Stopped)
                return;
            _threadDeviceState = ThreadState.StopRequested;
            _resumeThreadDevice.Set();
            _threadDevice.Join(2000);
        }

        /// <summary>
        /// Each pass opens the device and then sleeps until _resumeThreadDevice is set. A COMMUNICATION_ERROR
        /// status sets it to trigger a reopen, and StopThreadDevice sets it to exit. Open failures
        /// are logged and the thread waits again.
        /// </summary>
        private void ThreadDevice()
        {
            // The worker sets Running itself, and it keeps looping only while the state stays
            // Running.
            _threadDeviceState = ThreadState.Running;
            while (_threadDeviceState == ThreadState.Running)
            {
                // Reset at the top of each pass, so a wake signal from the previous pass does not
                // skip the next wait.
                _resumeThreadDevice.Reset();
                try
                {
                    // When discovery finds nothing, DeviceInit returns normally and the thread
                    // goes to sleep without an open device; only a COMMUNICATION_ERROR status or
                    // StopThreadDevice wakes it.
                    DeviceInit();
                    _resumeThreadDevice.WaitOne();
                    Log.Log.WriteLine("INFO - ThreadDevice resumed");
                }
                catch (Exception e)
                {
                    // After an exception the wait is skipped, so the loop calls DeviceInit again
                    // at once. The 600 ms of sleeps in DeviceInit's catch set the pace of these
                    // retries.
                    Log.Log.WriteLine("ERROR - ThreadDevice exception: {0}", e.Message.ToString());
                }
            }
            // Stopped is written only after the loop ends, which lets a later StartThreadDevice
            // create a new worker.
            _threadDeviceState = ThreadState.Stopped;
        }

        private void DeviceInit()
        {
            _isOpened = false;
            Log.Log.WriteLine("INFO - Open device started...");
            _operationType = OperationType.NONE;

            try
            {
                // The CLOSED part and its event are added only when the status is not yet
                // UNAVAILABLE and no CLOSED part exists. After a communication error, which
                // already set UNAVAILABLE and added CLOSED, a reopen does not add a second one.
                if (_status.Status != DeviceStatusCode.UNAVAILABLE
                    && _status.DevicePartStatusList.ToList().Where(x => (x.Code == "CLOSED")).Count() == 0)
                {
                    _status.DevicePartStatusList.Add(new DevicePart("CLOSED", "ERROR", true, _cashUnitType));
                    OnStatusOccuredEvent(new StatusChangedEventArgs(-1, StatusChanged.DEVICE_STATUS, ErrorCode.UnhandledErrorFromMonitor, _status), _cashUnitType);
                }

                SCRDeviceType = null;
                // Clears any completion signal left over from before the reopen.
                _operationCompletedEvent.Reset();

                // The port is chosen by platform: a fixed device node on Linux and COM7 otherwise,
                // with a different boolean passed to discovery in each case.
                var found = Info.IsLinux ? _device.DeviceDiscovery("/dev/RALTAVIK", true) : _device.DeviceDiscovery("COM7", false);

                if (found)
                {
                    SCRDeviceType = _device.GetDeviceType();
                    SCRDeviceSerialNumber = _device.GetSerialNumber();
                    // Set before polling and setup; if either throws, the catch clears it again.
                    _isOpened = true;

                    //tutto ok, comincio a fare polling
                    _device.StartPolling();

                    //mando il SETUP
                    _device.SetupDevice();

                    // The note table is loaded before the status turns OK, so the first CashUnits
                    // read that is not null already sees fresh data.
                    UpdateNoteTable();

                    // The CLOSED marker is removed and the status forced to OK, whatever other
                    // parts are still listed.
                    _status.DevicePartStatusList.Remove("CLOSED", _cashUnitType);
                    _status.Status = DeviceStatusCode.OK;
                    OnStatusOccuredEvent(new StatusChangedEventArgs(-1, StatusChanged.DEVICE_STATUS, ErrorCode.UnhandledErrorFromMonitor, _status), _cashUnitType);
                }
            }
            catch (Exception e)
            {
                // The whole exception is serialized to the log; the rethrown exception carries
                // only its message.
                Log.Log.WriteLine(String.Format("Exception: {0}", JsonConvert.SerializeObject(e)));
                _isOpened = false;
                // The sleeps around Close space out the port close before the exception goes back
                // to ThreadDevice, which then retries.
                Thread.Sleep(500);
                _device.Close();
                Thread.Sleep(100);
                throw new Exception(string.Format("ERROR - the OPEN process has been aborted due to an error [{0}]", e.Message.ToString()));
            }

            Log.Log.WriteLine("INFO - the OPEN process has been completed ;)");
        }


        /// <summary>
        /// Asks the driver to reload the note data that ReadNoteTable and CashUnits read.
        /// </summary>
        private void UpdateNoteTable()
        {
            Log.Log.WriteLine("INFO - the UpdateNoteTable process has begun...");
            _device.UpdateNoteDatas();
            Log.Log.WriteLine("INFO - the UpdateNoteTable process has been completed ;)");
        }

        /// <summary>
        /// Only logs; nothing is sent to the device.
        /// </summary>
        public override void Park()
        {
            Log.Log.WriteLine("INFO - Park is not supported...skip");
        }

        public override void Reset()
        {
            // Passed straight to the driver, with no wait and no change to _status here.
            _device.Reset();
        }

        #endregion

        #region CTOR

        /// <summary>
        /// Note type with null settings, so the working directory falls back to the Resources
        /// folder next to the assembly.
        /// </summary>
        public Device()
    : this(CashUnitType.Note, null)
        {
        }
        /// <summary>
        /// Volatile because the worker writes it while Open, Close and Dispose read it from other
        /// threads. Only Stopped, Running and StopRequested are used.
        /// </summary>
        private volatile ThreadState _threadDeviceState = ThreadState.Stopped;
        /// <summary>
        /// Manual-reset: set by IDLING and reset by each dispense or empty step before it sends its
        /// command.
        /// </summary>
        private ManualResetEvent _operationCompletedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Auto-reset, so one successful wait in Cancel consumes the signal.
        /// </summary>
        private AutoResetEvent _cancelCompletedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Wakes the worker, either to reopen after a communication error or to exit.
        /// </summary>
        private ManualResetEvent _resumeThreadDevice = new ManualResetEvent(false);
        /// <summary>
        /// Set and cleared by Cancel; read by the dispense and empty loops and by the IDLING
        /// handler.
        /// </summary>
        private bool _cancelRequest = false;
        /// <summary>
        /// Selects the timeout entry and the operation reported for escrow events. Dispense and
        /// Empty set it before looking up the table, because the table holds only three keys.
        /// </summary>
        private OperationType _operationType = OperationType.NONE;
        private volatile bool _isOpened = false;

        /// <summary>
        /// Timeouts in milliseconds, passed straight to WaitOne.
        /// </summary>
        private readonly Dictionary<OperationType, int> TimeoutOperationTable = new Dictionary<OperationType, int>()
        {
            { OperationType.DISPENSE, 120000 },
            { OperationType.EMPTY, 120000 },
            { OperationType.CANCEL_CMD, 10000 },
        };

        /// <summary>
        /// Settings is assigned before the type check, and any type other than Note throws before
        /// the driver is created.
        /// </summary>
        public Device(CashUnitType type, DeviceSettings settings)
        {
            _cashUnitType = type;
            Settings = settings;

            if (type != CashUnitType.Note)
            {
                throw new Exception("ERROR - Device.RALTAVIK can be only of type NOTE");
            }


            // The persistence_path entry from MiscSettings is used when present; otherwise the
            // Resources folder beside the assembly file is used.
            string workingDir = (settings != null && settings.MiscSettings.ContainsKey("persistence_path")) ? settings.MiscSettings["persistence_path"] : Path.Combine(new FileInfo(GetType().Assembly.Location).DirectoryName, "Resources");

            _device = new SCRDriver(workingDir);
            // These events are declared on SCRDriver and not on the instance, so every Device
            // constructed adds its own handlers; Dispose removes them.
            SCRDriver.StatusOccuredEvent += StatusOccured_Event; ;
            SCRDriver.IntermediateOccuredEvent += IntermediateOccured_Event;
            // A new device starts UNAVAILABLE, so ReadNoteTable returns null until an open
            // succeeds.
            _status = new DeviceStatus() { Status = DeviceStatusCode.UNAVAILABLE };
        }

        /// <summary>
        /// Turns driver event codes into OperationEventArgs for the base class. REJECT_UNKNOWN and
        /// REJECT_FULL share one case. NoteData payloads are converted with ToLanviLinType, and
        /// other payloads are passed on as they are.
        /// </summary>
        private void IntermediateOccured_Event(EventCode code, object data)
        {
            _lastEventCode = code;
            switch (code)
            {
                case EventCode.REJECT_UNKNOWN:
                case EventCode.REJECT_FULL:
                    {
                        OnIntermediateOccuredEvent(new OperationEventArgs(-1, OperationType.NONE, IntermediateEvent.NOTE_REJECTED, ErrorCode.UnknowNoteTyoe, data), _cashUnitType);
                        break;
                    }
                case EventCode.REMOVE_FROM_INLET:
                    {
                        OnIntermediateOccuredEvent(new OperationEventArgs(-1, OperationType.NONE, IntermediateEvent.GENERIC_ERROR, ErrorCode.UnhandledErrorFromMonitor, "NOTE_REMOVE_FROM_INLET"), _cashUnitType);
                        break;
                    }
                case EventCode.POWER_UP_WITH_BILL_IN_ACCEPTER:
                    {
                        OnIntermediateOccuredEvent(new OperationEventArgs(-1, OperationType.NONE, IntermediateEvent.GENERIC_ERROR, ErrorCode.UnhandledErrorFromMonitor, data), _cashUnitType);
                        break;
                    }
                case EventCode.POWER_UP_WITH_BILL_IN_STACKER:
                    {
                        OnIntermediateOccuredEvent(new OperationEventArgs(-1, OperationType.NONE, IntermediateEvent.GENERIC_ERROR, ErrorCode.UnhandledErrorFromMonitor, "NOTE_GRAPH_FAIL"), _cashUnitType);
                        break;
                    }
                case EventCode.ESCROW_POSITION:
                    {
                        OnIntermediateOccuredEvent(new OperationEventArgs(-1, OperationType.ESCROW, IntermediateEvent.NOTE_NOT_IDENTIFIED,
                            ErrorCode.UnhandledErrorFromMonitor, data != null && data is NoteData ? ((NoteData)data).ToLanviLinType() : data), _cashUnitType);
                        break;
                    }
                case EventCode.ESCROW_TO_RECYCLER:
                case EventCode.ESCROW_TO_CASHBOX:
                    {
                        // Inserted notes are tagged CASH_IN only between CashIn and CashInEnd; at
                        // any other time they are tagged NONE.
                        OnIntermediateOccuredEvent(new OperationEventArgs(-1, _operationType == OperationType.CASH_IN ? OperationType.CASH_IN : OperationType.NONE, IntermediateEvent.NOTE_INSERTED, ErrorCode.UnhandledErrorFromMonitor, data != null && data is NoteData ? ((NoteData)data).ToLanviLinType() : data), _cashUnitType);
                        break;
                    }
                case EventCode.RECYCLER_TO_CUSTOMER:
                    {
                        OnIntermediateOccuredEvent(new OperationEventArgs(-1, OperationType.DISPENSE, IntermediateEvent.NOTE_PRESENTED, ErrorCode.UnhandledErrorFromMonitor, data != null && data is NoteData ? ((NoteData)data).ToLanviLinType() : data), _cashUnitType);
                        break;
                    }
                // IDLING ends the current operation wait. The cancel event is set only while a
                // cancel is pending, which keeps Cancel from consuming a stale signal.
                case EventCode.IDLING:
                    {
                        _operationCompletedEvent.Set();
                        if (_cancelRequest)
                            _cancelCompletedEvent.Set();
                        break;
                    }
                case EventCode.MISSING_NOTE_REPORT:
                    {
                        // The payload is cast to List<NoteData> without a check; each item is
                        // converted through helpers.ToCashCount.
                        OnIntermediateOccuredEvent(new OperationEventArgs(-1, OperationType.NONE, IntermediateEvent.GENERIC_ERROR, ErrorCode.Hardware, ((List<NoteData>)data).Select(x => helpers.ToCashCount(x)).ToList()), _cashUnitType);
                        break;
                    }
                default:
                    {
                        Log.Log.WriteLine($"Unknown eventcode [{code.ToString()}]");
                        break;
                    }
            }
        }

        /// <summary>
        /// STATUS_UPDATE with a StatusData payload rebuilds _status and raises an event, while
        /// other payloads are ignored. COMMUNICATION_ERROR closes the port and wakes the worker to
        /// reopen. Any other code is only logged.
        /// </summary>
        private void StatusOccured_Event(StatusCode status, object value, bool isOnline)
        {
            // uint values are logged in hexadecimal and all other values through ToString.
            Log.Log.WriteLine($"StatusOccured_Event: online={isOnline} statusCode=[{status.ToString()} - {(value is uint ? ", value=0x" + ((uint)value).ToString("X") : value.ToString())}]");
            switch (status)
            {
                case StatusCode.STATUS_UPDATE:
                    {
                        if (value is StatusData)
                        {
                            DeviceStatusUpdate((StatusData)value, isOnline);
                            OnStatusOccuredEvent(new StatusChangedEventArgs(-1, StatusChanged.DEVICE_STATUS, ErrorCode.UnhandledErrorFromMonitor, _status), _cashUnitType);
                        }
                        break;
                    }
                case StatusCode.COMMUNICATION_ERROR:
                    {
                        Log.Log.WriteLine($"Closing port");
                        System.Diagnostics.Debug.WriteLine("Closeing port");
                        _isOpened = false;
                        _device.Close();
                        // UNAVAILABLE and CLOSED are set before the worker is woken, so the check
                        // in DeviceInit finds them and does not add a second CLOSED.
                        _status.Status = DeviceStatusCode.UNAVAILABLE;
                        _status.DevicePartStatusList.Add(new DevicePart("CLOSED", "ERROR", true, _cashUnitType));
                        OnStatusOccuredEvent(new StatusChangedEventArgs(-1, StatusChanged.DEVICE_STATUS, ErrorCode.NONE, DeviceStatus), _cashUnitType);
                        _resumeThreadDevice.Set();
                        break;
                    }
            }
        }
        private void OperationCompleted_Event(OperationEventArgs e, CashUnitType cashUnitType)
        {
        }

        private bool disposedValue = false;
        private EventCode _lastEventCode = EventCode.NONE;
        /// <summary>
        /// The finalizer takes the same path as Dispose, including Close and the removal of the
        /// static handlers.
        /// </summary>
        ~Device()
        {
            Dispose(true);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// disposedValue limits this to one pass. Exceptions from Close are swallowed, so the
        /// static handlers are removed even when closing fails.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    try
                    {
                        Close();
                    }
                    catch
                    {
                    }
                    SCRDriver.StatusOccuredEvent -= StatusOccured_Event;
                    SCRDriver.IntermediateOccuredEvent -= IntermediateOccured_Event;

                }

                disposedValue = true;
            }
        }
        #endregion


        /// <summary>
        /// The status comes only from isOnline, and then every part of this cash type is rebuilt,
        /// one per active flag. Example: online, cashbox missing and jammed at a known location
        /// gives OK with CASHBOX_REMOVED, JAMMED and a part named after the location. Error parts
        /// do not change an OK status. An exception while building sets UNAVAILABLE and adds a part
        /// named by the exception text in upper case.
        /// </summary>
        private void DeviceStatusUpdate(StatusData statusData, bool isOnline)
        {

            if (isOnline)
            {
                _status.Status = DeviceStatusCode.OK;
            }
            else
            {
                _status.Status = DeviceStatusCode.UNAVAILABLE;
            }

            try
            {
                // Parts of this cash type are cleared first, so each update starts from an empty
                // list for it.
                _status.DevicePartStatusList.RemoveAllCashType(_cashUnitType);

                // Inside this branch the third argument is always true.
                if (_status.Status == DeviceStatusCode.UNAVAILABLE)
                    _status.DevicePartStatusList.Add(new DevicePart("DEPOSIT", "INOPERATIVE", _status.Status == DeviceStatusCode.UNAVAILABLE, _cashUnitType));

                // The flag is checked in reverse: a part is added when CASHBOX_PRESENT is absent.
                if (!statusData.Status.HasStatus(StatusFlags.CASHBOX_PRESENT))
                    _status.DevicePartStatusList.Add(new DevicePart("CASHBOX_REMOVED", "ERROR", true, _cashUnitType));

                if (statusData.Status.HasStatus(StatusFlags.MAINMODULE_STATUS_MMEC))
                    _status.DevicePartStatusList.Add(new DevicePart("MAINMODULE_STATUS_MMEC", "OPENED", true, _cashUnitType));

                if (statusData.Status.HasStatus(StatusFlags.BILLSTORAGE_STATUS_BSS))
                    _status.DevicePartStatusList.Add(new DevicePart("BILLSTORAGE_STATUS_BSS", "FULL", true, _cashUnitType));

                if (statusData.Status.HasStatus(StatusFlags.JAMMED))
                    _status.DevicePartStatusList.Add(new DevicePart("JAMMED", "ERROR", true, _cashUnitType));

                if (statusData.Status.HasStatus(StatusFlags.RESETTING))
                    _status.DevicePartStatusList.Add(new DevicePart("RESETTING", "ERROR", true, _cashUnitType));

                // The part is named after the jam location enum value.
                if (statusData.JamLocation != JamLocationType.NO_JAM_DETECT)
                    _status.DevicePartStatusList.Add(new DevicePart(statusData.JamLocation.ToString(), "ERROR", true, _cashUnitType));
            }
            catch (Exception ex)
            {
                _status.Status = DeviceStatusCode.UNAVAILABLE;
                _status.DevicePartStatusList.Add(new DevicePart(ex.ToString().ToUpper(), "ERROR", true, _cashUnitType));
            }
        }



        /// <summary>
        /// On failure the note table is refreshed before the exception is thrown; on success no
        /// refresh is made here.
        /// </summary>
        public override void SetDenominationRoute(CashRoute[] denominationsRoute)
        {
            Log.Log.WriteLine("INFO - the SET_DENOMINATION_ROUTE process has begun...");

            if (!_device.SetDenominationRoute(denominationsRoute))
            {
                Log.Log.WriteLine("ERROR - the SET_DENOMINATION_ROUTE process has failed...");
                UpdateNoteTable();
                throw new Exception("SetDenominationRoute exception");
            }

            Log.Log.WriteLine("INFO - the SET_DENOMINATION_ROUTE process has been completed ;)");

        }

        /// <summary>
        /// A false return from the driver throws, without a note-table refresh.
        /// </summary>
        public override void SetDenominationMinLevel(CashLevel[] denominationsLevel)
        {
            Log.Log.WriteLine("INFO - the SET_DENOMINATION_MINLEVEL process has begun...");
            if (!_device.SetMinLevel(denominationsLevel))
            {
                throw new Exception("SetDenominationMinLevel exception");
            }
            Log.Log.WriteLine("INFO - the SET_DENOMINATION_MINLEVEL process has been completed ;)");
        }

        /// <summary>
        /// A false return from the driver throws, without a note-table refresh.
        /// </summary>
        public override void SetDenominationMaxLevel(CashLevel[] denominationsLevel)
        {
            Log.Log.WriteLine("INFO - the SET_DENOMINATION_MAXLEVEL process has begun...");
            if (!_device.SetMaxLevel(denominationsLevel))
            {
                throw new Exception("SetDenominationMaxLevel exception");
            }
            Log.Log.WriteLine("INFO - the SET_DENOMINATION_MAXLEVEL process has been completed ;)");
        }

        /// <summary>
        /// DEVICE uses the type stored at the last open, which is null before any successful
        /// discovery; the other five entries are queried from the driver on each call.
        /// </summary>
        public override DeviceFirmware[] GetFirmwareList()
        {
            List<DeviceFirmware> tmpRetVal = new List<DeviceFirmware>()
            {
                new DeviceFirmware("DEVICE" , this.SCRDeviceType ,_cashUnitType),
                new DeviceFirmware("BOOT_SW_NUMBER" , _device.GetBootSoftwareNumber(),_cashUnitType),
                new DeviceFirmware("APPLICATION_SW_NUMBER" , _device.GetApplicationSoftwareNumber(),_cashUnitType),
                new DeviceFirmware("VARIANT_NAME" , _device.GetVariantName(),_cashUnitType),
                new DeviceFirmware("VARIANT_SW_NUMBER" , _device.GetVariantSoftwareNumber(),_cashUnitType),
                new DeviceFirmware("VARIANT_ID" , _device.GetVariantID(),_cashUnitType)
            };

            return tmpRetVal.ToArray();
        }
    }

}
