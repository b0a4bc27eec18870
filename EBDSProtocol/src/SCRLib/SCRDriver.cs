/*
 * Drives a bill recycler over a serial port with EBDS packets and keeps a persisted table of note
 * channels, fill levels and cashbox counts. DeviceDiscovery opens a port and proves it with one
 * omnibus exchange. StartPolling then repeats that exchange every 100 ms on a background thread.
 * Each reply goes through HandleMessageReply to status tracking and note-processing handlers,
 * which update the table, save it and raise the static events on thread-pool tasks. Every command,
 * from polling or from a caller, passes through SendAndReceive, which serializes access and
 * alternates the ACK bit. SetupDevice expects polling to be producing replies, because it waits
 * for an idle status.
 */
using SCRLib.classes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace SCRLib
{
    public class SCRDriver
    {
        /// <summary>
        /// Only status bits set in this mask take part in change detection and logging in
        /// HandleDeviceStatus and ShowChangedStatus. Any other bit can change without raising a
        /// status update.
        /// </summary>
        const UInt32 MASK_STATUS_BITS = 0x3F477F7F;

        // Instance status data
        volatile private OmnibusHeader _omnibusHeader = null;
        /// <summary>
        /// When set, HandleNoteEscrow only recycles or returns escrowed notes and never sends them
        /// to the cashbox. DeviceEnable sets it; Reset and FloatBills clear it.
        /// </summary>
        private bool _refillMode = false;

        // Polling status control
        private Thread _threadPolling;
        /// <summary>
        /// One entry per note channel, matched on Channel or Value. Setters build a modified clone
        /// and swap it in as a whole.
        /// </summary>
        internal List<NoteData> _noteDatas;
        /// <summary>
        /// Delay in milliseconds between omnibus polls in DoPoll; the REMOVE_FROM_INLET tick count
        /// is measured in these polls.
        /// </summary>
        const int POLLING_INTERVAL = 100;
        /// <summary>
        /// At 100 ms per poll, 30 polls is at least 3 s before REMOVE_FROM_INLET fires.
        /// </summary>
        const int NUM_OF_TICKS_REMOVE_FROM_INLET = 30;
        /// <summary>
        /// DoPoll sets this when polling starts, and HandleDeviceStatus sets it again on error.
        /// Once set, every changed error status is forwarded to StatusOccuredEvent, even when the
        /// driver was already offline.
        /// </summary>
        private bool _forceStatusChanged = false;

        // Events
        public static event StatusOccuredEvent StatusOccuredEvent;
        /// <summary>
        /// Static, so subscribers get intermediate events from every SCRDriver instance. Handlers
        /// run on thread-pool tasks, not on the polling thread.
        /// </summary>
        public static event IntermediateOccuredEvent IntermediateOccuredEvent;

        /// <summary>
        /// Online means no error is recorded. _inError starts true, so this stays false until a
        /// status update reports the device idling without error.
        /// </summary>
        public bool IsOnline()
        {
            return _inError == false;
        }

        /// <summary>
        /// Static lock, so every instance shares one send/receive path and a poll never interleaves
        /// with a caller's command.
        /// </summary>
        static object _sendingData = new object();

        #region Datadispenser Settings
        /// <summary>
        /// ToList returns a new list on each call, so callers cannot add or remove channels, but
        /// the elements are the driver's own NoteData objects.
        /// </summary>
        public List<NoteData> NoteTable { get => this._noteDatas.ToList(); }
        #endregion

        /// <summary>
        /// SetupDevice compares each of these options with the device and writes any that differ.
        /// All four carry Data 0 and are checked on every setup.
        /// </summary>
        Dictionary<EBDSCommands.ConfigurationOption, CustomerConfigurationOption> DefaultCustomerConfiguration = new Dictionary<EBDSCommands.ConfigurationOption, CustomerConfigurationOption>() {
            { EBDSCommands.ConfigurationOption.MULTI_NOTE_ESCROW_STORAGE_SIZE, new CustomerConfigurationOption() { Data = 0, OnlyOnFistRunSetup = false} },
            { EBDSCommands.ConfigurationOption.MDR_MODE, new CustomerConfigurationOption() { Data = 0, OnlyOnFistRunSetup = false} },
            { EBDSCommands.ConfigurationOption.RECYCLER1_FILL_LEVEL, new CustomerConfigurationOption() { Data = 0 , OnlyOnFistRunSetup = false} },
            { EBDSCommands.ConfigurationOption.RECYCLER2_FILL_LEVEL, new CustomerConfigurationOption() { Data = 0, OnlyOnFistRunSetup = false } }
        };
        #region Internal Variables

        /// <summary>
        /// Backing store for the note table. It is loaded in the constructor and written by
        /// SaveData after each count or setting change.
        /// </summary>
        internal global::Helpers.Storage.StorageOf<NoteData> StorageInstance = new global::Helpers.Storage.StorageOf<NoteData>();

        EBDSProtocol.EBDS _device = new EBDSProtocol.EBDS();
        /// <summary>
        /// Toggle bit OR-ed into the first byte of every outgoing packet. SendAndReceive flips it
        /// after each accepted reply.
        /// </summary>
        byte _acknak = 0;
        /// <summary>
        /// Recycler control position sent with every poll. Document commands build their own value
        /// instead of changing this one.
        /// </summary>
        RecyclerControls _recyclerControls = RecyclerControls.OFF;
        /// <summary>
        /// Set after a successful discovery. Later non-fixed discoveries try only this port instead
        /// of scanning.
        /// </summary>
        string _previousPortName = null;


        /// <summary>
        /// Written when an escrowed note is routed or returned. Read when the later RETURNED idle
        /// status arrives, to choose the reject event.
        /// </summary>
        RejectObject _lastRejectObject = new RejectObject();

        /// <summary>
        /// The status from the previous reply, XOR-ed with the new one to find changed bits. Null
        /// forces every masked bit to count as changed.
        /// </summary>
        uint? _previousStatus = null;

        bool _inError = true;
        /// <summary>
        /// Last recycler processing status handled. An identical following status is skipped, so
        /// each transition is processed once. A DeviceOmnibus reply sets it to 0.
        /// </summary>
        uint? _lastRecyclerStatus = null;



        /// <summary>
        /// Handshake between StopPolling and DoPoll. Stopped, then Running (set by the polling
        /// thread), then StopRequested (set by StopPolling), then Stopped again when the loop
        /// exits.
        /// </summary>
        volatile ThreadState _threadPollingState = ThreadState.Stopped;
        /// <summary>
        /// Signaled by DoPoll as its loop ends; StopPolling waits on it.
        /// </summary>
        ManualResetEvent _pollStopRequest = new ManualResetEvent(false);
        /// <summary>
        /// Set when an idle, not-disabled status update arrives. SetupDevice waits on it; discovery
        /// and Close reset it.
        /// </summary>
        ManualResetEvent _idlingEvent = new ManualResetEvent(false);

        /// <summary>
        /// True only when the constructor found no stored table. SetupDevice then pushes max levels
        /// and may apply first-run-only options, and clears it at the end.
        /// </summary>
        bool _defaultSettingsLoaded = false;

        /// <summary>
        /// Static lock taken by SetMinLevel and SetMaxLevel around the clone, edit and commit of
        /// the note table.
        /// </summary>
        static object instanceDataLock = new object();

        /// <summary>
        /// Starts true and is cleared only when an idle, not-disabled status update is handled. Any
        /// non-idle update sets it again.
        /// </summary>
        volatile bool _isBusy = true;
        /// <summary>
        /// Counts processing replies after a RETURNED status. It is 0 when idle, and runs from 1 to
        /// 30, where REMOVE_FROM_INLET fires.
        /// </summary>
        int _returnedTicks = 0;
        #endregion


        #region Main app flow
        /// <summary>
        /// Loads the stored note table from the given directory, or from Resources beside the
        /// assembly. If nothing was stored, it writes the seven default channels and marks defaults
        /// as loaded for SetupDevice.
        /// </summary>
        public SCRDriver(string persistentDataPath = null)
        {
            // The note table is persisted in a file named "SCRDataList" under the given directory,
            // or else under a Resources folder next to this assembly.
            this.StorageInstance.Load(System.IO.Path.Combine(persistentDataPath ?? System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(SCRDriver).Assembly.Location), "Resources"), "SCRDataList"));



            // A null collection means nothing was stored yet. The defaults are written at once so
            // the next start finds a file.
            if (StorageInstance.Collection == null)
            {
                this._defaultSettingsLoaded = true;
                this.SetDefaultNoteDataValues();
                this.SaveData();
            }
            else
            {
                this._defaultSettingsLoaded = false;
                // The working list is built from the stored collection; setters later replace it
                // with clones.
                this._noteDatas = ((NoteData[])StorageInstance.Collection.ToArray().Clone()).ToList();
            }
        }

        /// <summary>
        /// Asks the device for each channel's note table and copies fill count, recycling flag, ISO
        /// code, index and value into the local entries. A channel whose query fails keeps its old
        /// values.
        /// </summary>
        public void UpdateNoteDatas()
        {
            foreach (var currentNote in _noteDatas)
            {
                NoteTable noteTable;
                if (this.GetNoteTable(currentNote.Channel, out noteTable))
                {
                    // An empty base value ends the whole loop, not just this channel, so later
                    // channels keep their stored values.
                    if (string.IsNullOrEmpty(noteTable.BaseValue))
                        break;

                    // Value is in hundredths of the unit, as BaseValue × 10^Exponent × 100. For
                    // example, base "5" with exponent "0" gives 5 × 1 × 100 = 500, which matches
                    // the default channel 1 value.
                    int amount = (int)(Convert.ToInt32(noteTable.BaseValue) * Math.Pow(10, Convert.ToInt32(noteTable.Exponent)) * 100);
                    currentNote.Level = noteTable.CurrentFillCount;
                    currentNote.IsRecycling = noteTable.RecyclerEnabled;
                    currentNote.ISOCode = noteTable.ISOCode;
                    currentNote.Channel = noteTable.Index;
                    currentNote.Value = amount;

                }
            }

        }
        #endregion


        #region Private methods
        /// <summary>
        /// Defaults: channels 1 to 7 with values from 500 to 50000 in the same hundredths scale.
        /// Only channels 1 and 2 recycle, with float level 30 and no max level (0 means unlimited
        /// in HandleNoteEscrow).
        /// </summary>
        private void SetDefaultNoteDataValues()
        {
            _noteDatas = new List<NoteData>() {
                new NoteData() { Value = 500,  IsRecycling = true, Route = BRITEVEX.dotnet.device.CashUnitKind.REC, Channel = 1, IsInhibit = false,FloatLevel = 30, MaxLevel = 0 },
                new NoteData() { Value = 1000, IsRecycling = true, Route = BRITEVEX.dotnet.device.CashUnitKind.REC, Channel = 2 , IsInhibit = false, FloatLevel  = 30, MaxLevel = 0},
                new NoteData() { Value = 2000, IsRecycling = false, Route = BRITEVEX.dotnet.device.CashUnitKind.BNA, Channel = 3, IsInhibit = false },
                new NoteData() { Value = 5000, IsRecycling = false, Route = BRITEVEX.dotnet.device.CashUnitKind.BNA, Channel = 4, IsInhibit = false },
                new NoteData() { Value = 10000,IsRecycling = false, Route = BRITEVEX.dotnet.device.CashUnitKind.BNA, Channel = 5, IsInhibit = false },
                new NoteData() { Value = 20000,IsRecycling = false, Route = BRITEVEX.dotnet.device.CashUnitKind.BNA,Channel = 6, IsInhibit = false },
                new NoteData() { Value = 50000,IsRecycling = false, Route = BRITEVEX.dotnet.device.CashUnitKind.BNA,Channel = 7, IsInhibit = false },
            };
        }
        #endregion

        #region Public methods - DRIVER EXPOSED METHODS

        /// <summary>
        /// Search the specified device list
        /// </summary>
        /// <param name="preferredCom"></param>
        /// <returns></returns>
        public bool DeviceDiscovery(string preferredCom = null, bool fixedCom = false)
        {
            // Tries candidate ports in order and keeps the first one that answers an omnibus
            // command. If none answers, it waits one second and throws, so a caller never gets
            // false back.
            global::Helpers.Log.Log.WriteLine("Discovery has been started [fixed={0}]...", fixedCom);

            // Fresh shared header for all later polls and commands. BillEnables later overwrites
            // its Data0 with the enable mask.
            _omnibusHeader = new OmnibusHeader(DataByte0.DEVICE, DataByte1.ENABLE_DISABLE_DOCUMENT_ACCEPTANCE_FROM_INLET, DataByte2.INHIBIT_ALL_BILL_RECYCLERS);

            List<string> portList = new List<string>();

            if (fixedCom)
            {
                global::Helpers.Log.Log.WriteLine("Using always portname [{0}]", preferredCom);
                // Fixed mode tries only the given port, even if it is null or absent from the
                // system list.
                portList = new List<string>(new[] { preferredCom });
            }
            else
            {
                // The preferred port is removed from the scanned list and put back at the front,
                // so it is tried first and only once.
                portList = System.IO.Ports.SerialPort.GetPortNames().Where(x => x != preferredCom).ToList();
                if (preferredCom != null)
                    portList.Insert(0, preferredCom);

                string avalablePort = "";
                foreach (var portName in portList)
                    avalablePort += " " + portName;

                if (_previousPortName == null)
                {
                    
                    global::Helpers.Log.Log.WriteLine("Available ports [{0}]", avalablePort);
                }
                else
                {
                    global::Helpers.Log.Log.WriteLine("Using prevoious portname [{0}]", _previousPortName);
                    // After one successful discovery, later scans try only that port; the list
                    // built above is discarded.
                    portList = new List<string>(new[] { _previousPortName });
                }
            }


            foreach (var port in portList)
            {
                // Each attempt starts offline with the idle event cleared, so SetupDevice waits
                // for an idle status from this port.
                _inError = true;
                _idlingEvent.Reset();
                global::Helpers.Log.Log.WriteLine("Opening port:{0}", port);
                if (_device.Open(port))
                {
                    // SendOmnibusCommand returns false rather than throwing on timeout or NAK,
                    // because SendAndReceive catches its own failures.
                    if (SendOmnibusCommand())
                    {
                        // Cleared after the proving exchange, so the first poll reports every
                        // masked status bit as changed.
                        _previousStatus = null;
                        global::Helpers.Log.Log.WriteLine(string.Format("Discovery has completed. [found on {0}]", port));
                        _previousPortName = port;

                        return true;
                    }
                }

                global::Helpers.Log.Log.WriteLine("Error opening port:{0}", port);
                _device.Close();
            }

            global::Helpers.Log.Log.WriteLine("Discovery has been completed... unable to find device!");
            Thread.Sleep(1000);
            throw new Exception("Unable to open device");
        }

        public void ResetCashbox()
        {
            // Zeroes the cashbox counters of every channel and saves the table; recycler levels
            // are left as they are.
            this._noteDatas.ForEach(x => x.Cashbox = 0);
            this.SaveData();
        }

        /// <summary>
        /// A zero mask disables every channel. Like BillEnables, it throws on a NAK.
        /// </summary>
        public bool DeviceDisable()
        {
            return BillEnables(0);
        }

        public bool DeviceEnable(bool refillmode = false)
        {
            _refillMode = refillmode;
            // Flips the low seven bits of the inhibit mask to get the enable mask. For example, an
            // inhibit mask of 0x03 gives 0x03 ^ 0x7F = 0x7C, which enables channels 3 to 7.
            byte billmask = (byte)(Helpers.GetInhibitMask(_noteDatas) ^ 0x7f);
            return BillEnables(billmask);
        }

        public bool BillEnables(byte billmask)
        {
            global::Helpers.Log.Log.WriteLine("BillEnables 0x{0}", billmask.ToString("X2"));
            // Only the low seven bits are kept, one per channel. The value stays in the shared
            // header, so every later poll carries it.
            _omnibusHeader.Data0 = (byte)(billmask & 0x7f);
            if (SendOmnibusCommand() == true)
                return true;

            // Unlike most commands here, a failed send surfaces as an exception, not as false.
            throw new Exception("NAK");
        }

        /// <summary>
        /// Dispatches on the high nibble of the first reply byte. For example, 0x71 gives 0x70.
        /// DeviceOmnibus replies go to status handling; extended replies go to status and note
        /// processing.
        /// </summary>
        void HandleMessageReply(byte[] responseData)
        {
            byte mType = (byte)(responseData[0] & 0xf0);
            var deviceType = (EBDSprotocol.DEVICETYPE)(byte)((responseData[0] >> 1) & 3);
            switch ((EBDSprotocol.MessageType)mType)
            {
                case EBDSprotocol.MessageType.DeviceOmnibus:
                    this.HandleDeviceOmnibusReply(responseData);
                    // Resetting to 0 means the next recycler processing reply is handled even if
                    // its status equals the one handled before.
                    this._lastRecyclerStatus = 0;
                    break;
                case EBDSprotocol.MessageType.EXTENDED_COMMANDS:
                    this.HandleExtendedCommandsReply(responseData);
                    break;
                default:
                    global::Helpers.Log.Log.WriteLine(string.Format("Unhandled response type [0x{0}]", mType.ToString("X2")));
                    break;
            }
        }

        /// <summary>
        /// The recycler status starts at byte 2 of an extended reply. The device status inside it
        /// is handled first, so idle and online changes are raised before the note-processing
        /// handler runs.
        /// </summary>
        private void HandleExtendedCommandsReply(byte[] responseData)
        {
            byte subType = responseData[1];
            RecyclerStatus recyclerStatus = new RecyclerStatus(responseData.Skip(2).ToArray());

            HandleDeviceStatus(responseData.Skip(2).ToArray());
            switch ((EBDSprotocol.Subtypes)subType)
            {
                case EBDSprotocol.Subtypes.REQUEST_RECYCLER_NOTE_PROCESSING_STATUS:
                    HandleNoteProcessingReply(responseData);
                    break;
                default:
                    global::Helpers.Log.Log.WriteLine(string.Format("Unhandled response sub_type [0x{0}]", subType.ToString("X2")));
                    break;
            }
        }

        /// <summary>
        /// Parses recycler status from byte 2 and note data from byte 8. It handles missing-note
        /// reports first, then a returned-note timer, then one routing case chosen by status
        /// priority.
        /// </summary>
        void HandleNoteProcessingReply(byte[] responseData)
        {
            RecyclerStatus recyclerStatus = new RecyclerStatus(responseData.Skip(2).ToArray());

            // A ready missing-note report takes over the whole reply: the report is fetched, the
            // table is refreshed from the device, and note routing is skipped.
            if (recyclerStatus.MissingNoteReportReady == true)
            {
                HandleMissingNote();
                this.UpdateNoteDatas();
                return;
            }


            NoteProcessing processedNote = new NoteProcessing(responseData.Skip(8).ToArray());

            if (processedNote.IsValid)
            {
                try
                {
                    // Maps the reported amount to its channel. If no channel matches, the note
                    // gets index 0, which no default channel uses, so later lookups find nothing.
                    processedNote.Index = Helpers.GetIndex(_noteDatas, processedNote.amount);
                }
                catch
                {
                    global::Helpers.Log.Log.WriteLine("Invalid amount value: {0}", processedNote.amount);
                    processedNote.Index = 0;
                }
            }

            if (Helpers.HasStatus(recyclerStatus.Status, StatusFlags.RETURNED))
            {
                // Each reply with RETURNED restarts the count at 1, so the 30-poll wait runs from
                // the last such reply.
                _returnedTicks = 1;
            }

            // Trace: the count becomes 2 after the RETURNED reply, rises by one per later reply,
            // and fires REMOVE_FROM_INLET when it reads 30. It then moves to 31 and stops, unless
            // an idle update resets it to 0 first.
            if (_returnedTicks > 0 && _returnedTicks <= NUM_OF_TICKS_REMOVE_FROM_INLET)
            {
                if (_returnedTicks == NUM_OF_TICKS_REMOVE_FROM_INLET)
                {
                    this.OnIntermediateOccuredEvent(EventCode.REMOVE_FROM_INLET, null);
                }
                _returnedTicks++;
            }

            uint recyclerStatusFlags = recyclerStatus.Status;
            // The tick counting above runs before this check, so repeated identical statuses still
            // advance the timer.
            if (_lastRecyclerStatus != null && recyclerStatusFlags == (UInt32)_lastRecyclerStatus)
            {
                return;
            }

            _lastRecyclerStatus = recyclerStatusFlags;

            global::Helpers.Log.Log.WriteLine(string.Format("Processing note [refill:{0} note:{1} valid:{2} status:0x{3}]", _refillMode, processedNote.ToString(), processedNote.IsValid, recyclerStatus.Status.ToString("X8")));
            // The first matching case wins: unknown documents, then escrowed, then idle and
            // stacked, then returned. A status carrying several flags is handled only by the
            // earliest one.
            if (recyclerStatus.UnknownDocumentsDetect == true)
            {
                HandleUnknownDocumentsDetect(1);
                HandleUnknownDocumentsDetect(2);
            }
            else if (Helpers.HasStatus(recyclerStatus.Status, StatusFlags.ESCROWED))
                HandleNoteEscrow(processedNote);
            else if (Helpers.HasStatus(recyclerStatus.Status, StatusFlags.IDLING) && Helpers.HasStatus(recyclerStatus.Status, StatusFlags.STACKED))
                HandleNoteStacked(processedNote, recyclerStatus);
            else if (Helpers.HasStatus(recyclerStatus.Status, StatusFlags.RETURNED))
                HandleNoteDispensed(processedNote, recyclerStatus);
        }

        /// <summary>
        /// Reads the physical order content of recycler 1 or 2 and, when bit 0x04 of its first byte
        /// is set, floats one bill using code 0x7F for recycler 1 or 0x7E for recycler 2.
        /// </summary>
        private void HandleUnknownDocumentsDetect(int index)
        {
            byte[] physicalOrderContent;
            if (RequestPhysicalRecyclerOrderContent(out physicalOrderContent, index) == true)
            {
                global::Helpers.Log.Log.WriteLine("HandleUnknownDocumentsDetect on index {0}", index);
                if ((physicalOrderContent[0] & 0x04) > 0)
                {
                    // bill in reject
                    int sendbackCashbox = index == 1 ? 0x7f : 0x7e;
                    global::Helpers.Log.Log.WriteLine("HandleUnknownDocumentsDetect Found on index {0}, moving to cashbox 0x{1}", index, sendbackCashbox.ToString("X2"));
                    // FloatBills passes 126 and 127 through as channel numbers without a table
                    // lookup, and it also clears refill mode.
                    FloatBills(sendbackCashbox, 1);
                }

            }
        }

        /// <summary>
        /// Sends the request with a three-byte copy of the shared header, so the current enables go
        /// with it and the shared header is untouched. On success it returns the payload from byte
        /// 8, otherwise null.
        /// </summary>
        private bool RequestPhysicalRecyclerStatus(out byte[] physicalRecyclerStatus, int index)
        {
            OmnibusHeader omnibusHeader = new OmnibusHeader();
            Buffer.BlockCopy(this._omnibusHeader.data, 0, omnibusHeader.data, 0, 3);

            bool result;
            byte[] rxData;
            result = SendAndReceive(EBDSExtendedCommands.RequestPhysicalRecyclerStatus(EBDSprotocol.DEVICETYPE.BILL_RECYCLER, omnibusHeader, index), out rxData);
            if (result)
                physicalRecyclerStatus = rxData.Skip(8).ToArray();
            else
                physicalRecyclerStatus = null;

            return result;
        }

        /// <summary>
        /// Same pattern as RequestPhysicalRecyclerStatus: it copies the header, sends the request
        /// and returns the payload from offset 8, or null when the exchange fails.
        /// </summary>
        private bool RequestPhysicalRecyclerOrderContent(out byte[] physicalRecyclerOrder, int index)
        {
            OmnibusHeader omnibusHeader = new OmnibusHeader();
            Buffer.BlockCopy(this._omnibusHeader.data, 0, omnibusHeader.data, 0, 3);

            bool result;
            byte[] rxData;
            result = SendAndReceive(EBDSExtendedCommands.RequestPhysicalOrderContent(EBDSprotocol.DEVICETYPE.BILL_RECYCLER, omnibusHeader, index), out rxData);
            if (result)
                physicalRecyclerOrder = rxData.Skip(8).ToArray();
            else
                physicalRecyclerOrder = null;

            return result;
        }

        private void HandleMissingNote()
        {
            global::Helpers.Log.Log.WriteLine("HandleMissingNote");
            byte[] noteMissing;
            if (MissingNoteReport(out noteMissing))
            {
                HandleMissingNoteReport(noteMissing);
            }
        }

        /// <summary>
        /// Byte i of the report is the missing count for channel i + 1. Channels with a count above
        /// 0 are collected with their denomination and sent as a MISSING_NOTE_REPORT event.
        /// </summary>
        private void HandleMissingNoteReport(byte[] noteMissing)
        {
            List<NoteData> fullNoteList = new List<NoteData>();
            try
            {
                for (int i = 0; i < noteMissing.Count(); i++)
                {
                    int denomination = Helpers.GetDenomination(this._noteDatas, i + 1);
                    if (noteMissing[i] > 0)
                        fullNoteList.Add(new NoteData { Channel = i + 1, Level = noteMissing[i], Value = denomination });
                    global::Helpers.Log.Log.WriteLine(string.Format("MissingNoteReport [index:{0} count:{1}, denomination:{2}]", i + 1, noteMissing[i], denomination));
                }
            }
            catch (Exception ex)
            {
                // A failure here stops the loop, but the event below is still raised with the
                // entries gathered so far.
                global::Helpers.Log.Log.WriteLine("Error: Invalid argument [{0}]", ex.Message.ToString());
            }

            // Entries whose denomination resolved to 0 are dropped. The event fires even when the
            // list is empty.
            this.OnIntermediateOccuredEvent(EventCode.MISSING_NOTE_REPORT, fullNoteList.Where(x => x.Value > 0).ToList());
        }
        /// <summary>
        /// Reached on a RETURNED status. Only the RECYCLER_TO_CUSTOMER routing changes counts: it
        /// lowers the channel level by one and raises an event with Level 1 and no value. The table
        /// is saved in every case.
        /// </summary>
        private void HandleNoteDispensed(NoteProcessing processedNote, RecyclerStatus recyclerStatus)
        {


            global::Helpers.Log.Log.WriteLine("HandleNoteDispensed [note:{0}  recycler:{1}]", processedNote.ToString(), recyclerStatus.ToString());

            NoteData note = this._noteDatas.FirstOrDefault(x => x.Channel == processedNote.Index);
            if (note == null)
            {
                global::Helpers.Log.Log.WriteLine("ERROR: Note index not found");
                // An unknown channel throws out of the polling path; SendOmnibusCommand does not
                // catch it.
                throw new Exception("ERROR: Note index not found");
            }

            switch (recyclerStatus.Routing)
            {
                case DocumentRouting.RECYCLER_TO_CUSTOMER:
                    note.Level--;
                    this.OnIntermediateOccuredEvent(EventCode.RECYCLER_TO_CUSTOMER, new NoteData() { Level = 1 });
                    break;
            }
            this.SaveData();
        }

        private void SaveData()
        {
            this.StorageInstance.Save(this._noteDatas);
        }

        /// <summary>
        /// On idle with STACKED, updates counts by routing. From the recycler, level goes down and
        /// cashbox up. With no routing, only cashbox goes up. From escrow to the recycler, level
        /// goes up. Each change is saved before its event.
        /// </summary>
        private void HandleNoteStacked(NoteProcessing processedNote, RecyclerStatus recyclerStatus)
        {
            global::Helpers.Log.Log.WriteLine("HandleNoteStacked [note:{0} recycler:{1}, index:{2}]", processedNote.ToString(), global::Helpers.Serializer.SerializerHelper.ToJSON(recyclerStatus), processedNote.Index.ToString("X2"));

            NoteData note = this._noteDatas.FirstOrDefault(x => x.Channel == processedNote.Index);
            if (note == null)
            {
                global::Helpers.Log.Log.WriteLine("ERROR: Note index not found");
                // Unlike the escrow and dispense handlers, an unknown channel here is only logged
                // and the stack is ignored.
                return;
            }

            switch (recyclerStatus.Routing)
            {
                case DocumentRouting.RECYCLER_TO_CASHBOX:
                    note.Level--;
                    note.Cashbox++;
                    this.SaveData();
                    this.OnIntermediateOccuredEvent(EventCode.RECYCLER_TO_CASHBOX, new NoteData() { Value = note.Value, Level = 1 });
                    break;
                case DocumentRouting.NONE:
                    note.Cashbox++;
                    this.SaveData();
                    this.OnIntermediateOccuredEvent(EventCode.ESCROW_TO_CASHBOX, new NoteData() { Value = note.Value, Level = 1 });
                    break;

                case DocumentRouting.ESCROW_TO_RECYCLER:
                    note.Level++;
                    this.SaveData();
                    this.OnIntermediateOccuredEvent(EventCode.ESCROW_TO_RECYCLER, new NoteData() { Value = note.Value, Level = 1 });
                    break;
                default:
                    {
                        string msg = string.Format("ERROR: Unhandled document routing  [{0}]", recyclerStatus.Routing.ToString());
                        global::Helpers.Log.Log.WriteLine(msg);
                    }
                    break;
            }
        }
        /// <summary>
        /// Decides where an escrowed note goes. In refill mode it stacks the note to the recycler
        /// or returns it. Otherwise an inhibited channel only records a reject reason, and any
        /// other note goes to the recycler if allowed, or else to the cashbox.
        /// </summary>
        void HandleNoteEscrow(NoteProcessing processedNote)
        {
            global::Helpers.Log.Log.WriteLine("HandleNoteEscrow [refillMode:{0}  note:{1}]", _refillMode, processedNote.ToString());
            NoteData note = this._noteDatas.FirstOrDefault(x => x.Channel == processedNote.Index);
            if (note == null)
            {
                global::Helpers.Log.Log.WriteLine("ERROR: Note index not found");
                throw new Exception("ERROR: Note index not found");
            }

            // MaxLevel 0 means no limit. For example, Level 30 with MaxLevel 30 counts as reached,
            // so the note is not recycled. Level 30 with MaxLevel 0 never counts as reached.
            bool levelReached = note.Level >= note.MaxLevel && note.MaxLevel != 0;

            if (_refillMode)
            {
                if (processedNote.RecyclerEnabled && !processedNote.RecyclerFull && levelReached == false)
                {
                    global::Helpers.Log.Log.WriteLine("Stack Note");
                    _lastRejectObject = new RejectObject(RejectCodes.NONE);
                    SendDocumentCommand(EBDSprotocol.DoumentCommand.CMD_STACK_TO_RECYCLER);
                    return;
                }

                global::Helpers.Log.Log.WriteLine(string.Format("Reject Note: channel inhibit [{0}]", processedNote.TextAmount()));
                // Recorded before the return command so that, when the RETURNED idle status
                // arrives, OnStatusOccuredEvent raises REJECT_FULL with this amount.
                _lastRejectObject = new RejectObject(RejectCodes.INHIBIT, processedNote.TextAmount());
                if (SendDocumentCommand(EBDSprotocol.DoumentCommand.CMD_RETURN) == false)
                    throw new Exception("Unable to send command CMD_RETURN");

                return;
            }

            // Channel N uses enable bit N − 1. For example, index 3 tests 1 << 2 = 0x04 against
            // the mask in the shared header.
            if ((Helpers.GetEnabledMask(this._omnibusHeader) & (1 << (processedNote.Index - 1))) == 0)
            {
                global::Helpers.Log.Log.WriteLine("Note is inhibit");
                _lastRejectObject = new RejectObject(RejectCodes.INHIBIT, processedNote.TextAmount());
            }
            else if (processedNote.RecyclerEnabled && !processedNote.RecyclerFull && levelReached == false)
            {
                _lastRejectObject = new RejectObject(RejectCodes.NONE);
                global::Helpers.Log.Log.WriteLine("Store note to Recycler");
                if (SendDocumentCommand(EBDSprotocol.DoumentCommand.CMD_STACK_TO_RECYCLER) == false)
                    throw new Exception("Unable to send command CMD_STACK_TO_RECYCLER");
            }
            else
            {
                _lastRejectObject = new RejectObject(RejectCodes.NONE);
                global::Helpers.Log.Log.WriteLine("Store note to Cashbox");
                if (SendDocumentCommand(EBDSprotocol.DoumentCommand.CMD_STACK_TO_CASHBOX) == false)
                    throw new Exception("Unable to send command CMD_STACK_TO_CASHBOX");
            }
        }

        public void Reset()
        {
            _refillMode = false;
        }

        /// <summary>
        /// Builds a one-off header from the shared one plus the command, so the next regular poll
        /// does not repeat it. Return and cashbox set bits 0x40 and 0x20 in Data1; escrow and
        /// recycler stacking use the recycler control position instead.
        /// </summary>
        bool SendDocumentCommand(EBDSprotocol.DoumentCommand cmd)
        {
            OmnibusHeader omnibusHeader = new OmnibusHeader();
            Buffer.BlockCopy(_omnibusHeader.data, 0, omnibusHeader.data, 0, 3);

            RecyclerControls replyPosition = RecyclerControls.OFF;
            switch (cmd)
            {
                case EBDSprotocol.DoumentCommand.CMD_STACK_TO_ESCROW:
                    replyPosition = RecyclerControls.STACK_TO_ESCROW;
                    break;
                case EBDSprotocol.DoumentCommand.CMD_RETURN:
                    omnibusHeader.Data1 |= 0x40;
                    break;
                case EBDSprotocol.DoumentCommand.CMD_STACK_TO_RECYCLER:
                    replyPosition = RecyclerControls.STACK_TO_RECYCLER;
                    break;
                case EBDSprotocol.DoumentCommand.CMD_STACK_TO_CASHBOX:
                    omnibusHeader.Data1 |= 0x20;
                    break;
            }

            bool result;
            byte[] rxData;
            result = SendAndReceive(EBDSExtendedCommands.RecyclerOmnibusCommand(EBDSprotocol.DEVICETYPE.BILL_RECYCLER, omnibusHeader, replyPosition), out rxData);
            global::Helpers.Log.Log.WriteLine(result ? Fennerex.Components.Diagnostics.LogLevel.Normal : Fennerex.Components.Diagnostics.LogLevel.Error
                , "Response {0} [{1}]", result, EBDSprotocol.helpers.EbdsPacket.ToHexString(rxData));
            return result;
        }

        void HandleDeviceOmnibusReply(byte[] responseData)
        {
            this.HandleDeviceStatus(responseData.Skip(1).ToArray());
        }

        /// <summary>
        /// Compares the status with the previous one under MASK_STATUS_BITS. On any change it logs
        /// the bits, updates the online and error state, and queries the jam location while in
        /// error. It then raises STATUS_UPDATE, which reaches subscribers only when the online
        /// state or jam status changed.
        /// </summary>
        private void HandleDeviceStatus(byte[] responseData)
        {
            uint changedStatusBit;
            uint device_status = Helpers.GetStatus(responseData);

            JamLocationType jamLocation = JamLocationType.NO_JAM_DETECT;

            if (_previousStatus == null)
                changedStatusBit = MASK_STATUS_BITS;
            else
                changedStatusBit = (uint)_previousStatus ^ device_status;


            changedStatusBit &= MASK_STATUS_BITS;


            if (changedStatusBit != 0)
            {
                this.ShowChangedStatus(device_status, changedStatusBit);

                bool changedOnlineStatus = false;

                if (Helpers.DeviceInError(device_status))
                {
                    // An error forwards a status event when the driver was online, or when the
                    // force flag is set. Setting the force flag here keeps later error changes
                    // forwarded as well.
                    if (IsOnline() || _forceStatusChanged)
                    {
                        changedOnlineStatus = true;
                        _forceStatusChanged = true;
                    }

                    _inError = true;
                }
                else
                {
                    // Leaving error needs an idling status; a non-error, non-idle status keeps the
                    // driver offline.
                    if (!IsOnline() && Helpers.DeviceIsIdling(device_status))
                    {
                        _inError = false;
                        changedOnlineStatus = true;
                    }
                }

                if (_inError)
                {
                    jamLocation = this.QueryHardwareStatus();
                    global::Helpers.Log.Log.WriteLine("QueryHardwareStatus: jamLocation={0}", jamLocation.ToString());
                    // A reported jam forwards the update even when the online state did not
                    // change.
                    if (jamLocation != JamLocationType.NO_JAM_DETECT)
                        changedOnlineStatus = true;
                }


                this.OnStatusOccuredEvent(StatusCode.STATUS_UPDATE, new StatusData() { Status = device_status, JamLocation = jamLocation }, IsOnline(), changedOnlineStatus);
            }

            // Stored even when nothing changed, so the next XOR compares with the latest reply.
            _previousStatus = device_status;
        }

        /// <summary>
        /// Asks the device for hardware status and reads the jam location from byte 1 of the reply.
        /// A failed exchange reports NO_JAM_DETECT.
        /// </summary>
        private JamLocationType QueryHardwareStatus()
        {

            bool result;

            byte[] rxData;

            result = SendAndReceive(EBDSCommands.AuxCommands(EBDSprotocol.DEVICETYPE.BILL_RECYCLER, EBDSCommands.AuxSubtype.QUERY_HARDWARE_STATUS), out rxData);

            if (result)
            {
                return (JamLocationType)rxData[1];
            }

            global::Helpers.Log.Log.WriteLine("QueryHardwareStatus InvalidResponse");
            return JamLocationType.NO_JAM_DETECT;
        }

        /// <summary>
        /// Walks the changed bits from the lowest up. For example, 0x05 logs bits 0 and 2 with
        /// their new values, provided both are inside MASK_STATUS_BITS.
        /// </summary>
        void ShowChangedStatus(UInt32 newStatus, UInt32 changedBit)
        {
            int bitPosition = 0;
            while (changedBit != 0)
            {
                if ((changedBit & 1) > 0 && (MASK_STATUS_BITS & (1 << bitPosition)) > 0)
                {
                    global::Helpers.Log.Log.WriteLine("Status changed {0}={1}", ((StatusFlags)(1 << bitPosition)).ToString(), (((UInt64)newStatus & (1UL << bitPosition)) > 0) ? "1" : "0");
                }
                bitPosition++;
                changedBit >>= 1;
            }
        }

        /// <summary>
        /// For status updates, it first turns idle transitions into intermediate events. A reject
        /// raises REJECT_UNKNOWN and returns early. A return raises REJECT_FULL when the last
        /// reject was INHIBIT or FULL. An idle, enabled device raises IDLING, clears busy and the
        /// return timer, and signals the idle event.
        /// </summary>
        private void OnStatusOccuredEvent(StatusCode code, object data, bool isOnline, bool onlinechanged = true)
        {
            if (code == StatusCode.STATUS_UPDATE)
            {
                if (!(data is StatusData))
                {
                    global::Helpers.Log.Log.WriteLine("Error OnStatusOccuredEvent: Bad type data");
                    return;
                }
                UInt32 status = ((StatusData)(data)).Status;
                if (Helpers.HasStatus(status, StatusFlags.IDLING))
                {
                    if (Helpers.HasStatus(status, StatusFlags.STACKED))
                    {
                    }
                    else if (Helpers.HasStatus(status, StatusFlags.REJECTED))
                    {
                        this.OnIntermediateOccuredEvent(EventCode.REJECT_UNKNOWN, data);
                        // This early return skips the IDLING event, the idle signal and the status
                        // event for this update.
                        return;
                    }
                    else if (Helpers.HasStatus(status, StatusFlags.RETURNED))
                    {
                        switch (_lastRejectObject.rejectCode)
                        {
                            case RejectCodes.INHIBIT:
                                this.OnIntermediateOccuredEvent(EventCode.REJECT_FULL, _lastRejectObject.value);
                                break;
                            case RejectCodes.FULL:
                                this.OnIntermediateOccuredEvent(EventCode.REJECT_FULL, _lastRejectObject.value);
                                break;
                        }
                    }

                    if (!Helpers.HasStatus(status, StatusFlags.DISABLED))
                    {
                        this.OnIntermediateOccuredEvent(EventCode.IDLING, data);
                        this._isBusy = false;
                        _returnedTicks = 0;
                        _idlingEvent.Set();
                    }
                }
                else
                    this._isBusy = true;

            }

            // Handlers run asynchronously through Task.Run, so subscribers are called on
            // another thread and are not awaited. Status updates reach them only when the online
            // state or jam status changed.
            if (onlinechanged)
                System.Threading.Tasks.Task.Run(() => StatusOccuredEvent?.Invoke(code, data, isOnline));
        }

        /// <summary>
        /// Logs the event and raises it on a thread-pool task, so the caller does not wait and
        /// handlers may run out of order.
        /// </summary>
        private void OnIntermediateOccuredEvent(EventCode code, object data)
        {
            global::Helpers.Log.Log.WriteLine("OnIntermediateOccuredEvent eventcode:{0}, data:{1}", code.ToString(), data is NoteData ? (data as NoteData).ToString() : data);
            System.Threading.Tasks.Task.Run(() => IntermediateOccuredEvent?.Invoke(code, data));
        }

        /// <summary>
        /// Must run after discovery with polling active. It syncs the customer configuration
        /// options, pushes default max levels on first run, then waits up to 10 s for idle. After
        /// that it sets recycler enables and the bezel, and soft-resets the device if any option
        /// was rewritten.
        /// </summary>
        public void SetupDevice()
        {
            bool needToReboot = false;
            global::Helpers.Log.Log.WriteLine("SetupDevice has been started...");

            global::Helpers.Log.Log.WriteLine("Verify customer configuration...");
            foreach (var config in this.DefaultCustomerConfiguration)
            {
                // Skips an option only when it is marked first-run-only and the table was not just
                // created from defaults.
                if (config.Value.OnlyOnFistRunSetup && (config.Value.OnlyOnFistRunSetup && !this._defaultSettingsLoaded))
                {
                    continue;
                }

                int value = this.ReadCustomerConfiguration(config.Key);
                global::Helpers.Log.Log.WriteLine("Customer configuration [{0}] [Default:{1}, Value:{2}, changed:{3}, onFirstSetup:{4}]", config.Key.ToString(), config.Value, value, (value != config.Value.Data), config.Value.OnlyOnFistRunSetup);
                // A failed read returns −1, which never equals a byte value, so a read failure
                // also triggers a write and a reboot.
                if (value != config.Value.Data)
                {
                    WriteCustomerConfiguration(config.Key, config.Value.Data);
                    needToReboot = true;
                }
            }

            if (this._defaultSettingsLoaded)
            {
                this.SetMaxLevel((from x in this._noteDatas
                                  where x.IsRecycling == true
                                  select new BRITEVEX.dotnet.device.CashLevel(new BRITEVEX.dotnet.device.CashType(x.ISOCode, x.Value), x.Level, null)
                                 ).ToArray());
            }

            byte recyclerMask = Helpers.GetRecyclerEnablesMask(this._noteDatas);
            global::Helpers.Log.Log.WriteLine("Wait for idling...");
            // The idle event is set only by status updates from polling replies. Without polling,
            // this times out, closes the driver and throws.
            if (!_idlingEvent.WaitOne(10000))
            {
                this.Close();
                global::Helpers.Log.Log.WriteLine("ERROR: device is not in IDLING...");
                throw new Exception("ERROR: device is not in IDLING...");
            }



            if (!SetRecylerNoteValueEnables(recyclerMask))
            {
                global::Helpers.Log.Log.WriteLine("ERROR: SetRecylerNoteValueEnables has failed");
                throw new Exception("ERROR: SetRecylerNoteValueEnables has failed");
            }
            // Cleared only after the recycler enables succeed, so a failed setup repeats the
            // first-run steps next time.
            this._defaultSettingsLoaded = false;
            SetBezel(EBDSCommands.BezelCode.STANDARD);

            if (needToReboot)
            {
                global::Helpers.Log.Log.WriteLine("Customer configuration has changed. Rebooting device....");
                ResetAcceptor();
            }
            else
                global::Helpers.Log.Log.WriteLine("SetupDevice has been completed...");
        }

        #endregion

        #region Send commands
        /// <summary>
        /// Sends a packet under the shared lock and accepts a reply only if it differs from the
        /// sent bytes and its low bit matches the current toggle. It allows at most three attempts.
        /// Any failure or exception sets the error state, raises COMMUNICATION_ERROR and returns
        /// false with rxData null.
        /// </summary>
        public bool SendAndReceive(byte[] txData, out byte[] rxData)
        {
            bool result = false;
            int retries = 3;


            rxData = new byte[0];
            lock (_sendingData)
            {
                // The toggle goes into the low bit of byte 0. The caller's array is changed in
                // place, and retries resend the same bytes.
                txData[0] |= this._acknak;
                try
                {
                    while (retries > 0)
                    {
                        _device.SendData(txData);
                        result = _device.GetResponse(out rxData);

                        if (result == true)
                        {
                            // A reply identical to the request is taken as the port echoing the
                            // data back, not as a device reply.
                            if (txData.SequenceEqual(rxData))
                            {
                                global::Helpers.Log.Log.WriteLine("Loopback Error condition");
                                result = false;
                            }
                        }

                        if (result == true)
                        {
                            result = result && ((rxData[0] & 0x01) == this._acknak);
                            if (result == false)
                            {
                                global::Helpers.Log.Log.WriteLine("Response is NAK (retry sending message [{0}]", retries);
                            }
                            else
                                retries = 0;
                        }

                        // Trace: retries goes 3, 2, 1 on failures, and at 0 the throw below is
                        // caught in this method, so at most three sends happen.
                        if (result == false)
                        {
                            retries--;
                            if (retries <= 0)
                            {
                                throw new Exception("Unable to get response... try reopen device");
                            }
                        }

                        global::Helpers.Log.Log.WriteLine(result ? Fennerex.Components.Diagnostics.LogLevel.Normal : Fennerex.Components.Diagnostics.LogLevel.Error
                        , "Response {0} [TX:{1} - RX:{2}]", result, EBDSprotocol.helpers.EbdsPacket.ToHexString(txData), EBDSprotocol.helpers.EbdsPacket.ToHexString(rxData));
                    }
                }
                catch (Exception ex)
                {
                    rxData = null;
                    _inError = true;
                    OnStatusOccuredEvent(StatusCode.COMMUNICATION_ERROR, ex.Message.ToString(), IsOnline(), true);
                    return false;
                }


                if (result)
                    this._acknak = (byte)(this._acknak ^ 0x01);

                return result;
            }
        }

        /// <summary>
        /// Reads a text field from the reply after byte 0 as ASCII, with trailing NULs trimmed. On
        /// failure it returns an empty string instead of throwing.
        /// </summary>
        public string GetBootSoftwareNumber()
        {
            string partNumber;
            bool result;
            byte[] rxData;

            result = SendAndReceive(EBDSCommands.AuxCommands(EBDSprotocol.DEVICETYPE.BILL_RECYCLER,
                EBDSCommands.AuxSubtype.QUERY_ACCEPTOR_BOOT_PARTNUMBER), out rxData);
            if (result)
            {
                // With rxData of length n, it decodes n − 1 bytes starting at index 1.
                partNumber = System.Text.Encoding.ASCII.GetString(rxData, 1, rxData.Length - 1).TrimEnd('\0');
            }
            else
                partNumber = "";

            global::Helpers.Log.Log.WriteLine("GetBootSoftwareNumber: {0}", partNumber);

            return partNumber;
        }

        /// <summary>
        /// Same decoding as GetBootSoftwareNumber: ASCII from byte 1 with NULs trimmed, or an empty
        /// string if the exchange fails.
        /// </summary>
        public string GetApplicationSoftwareNumber()
        {
            string partNumber;
            bool result;
            byte[] rxData;

            result = SendAndReceive(EBDSCommands.AuxCommands(EBDSprotocol.DEVICETYPE.BILL_RECYCLER,
                EBDSCommands.AuxSubtype.QUERY_ACCEPTOR_APPLICATION_PARTNUMBER), out rxData);
            if (result)
            {
                partNumber = System.Text.Encoding.ASCII.GetString(rxData, 1, rxData.Length - 1).TrimEnd('\0');
            }
            else
                partNumber = "";

            global::Helpers.Log.Log.WriteLine("GetApplicationSoftwareNumber: {0}", partNumber);

            return partNumber;
        }


        /// <summary>
        /// Same decoding as the part-number queries. A failed exchange gives an empty string.
        /// </summary>
        public string GetVariantName()
        {
            string varintName;
            bool result;
            byte[] rxData;

            result = SendAndReceive(EBDSCommands.AuxCommands(EBDSprotocol.DEVICETYPE.BILL_RECYCLER,
                EBDSCommands.AuxSubtype.QUERY_ACCEPTOR_VARIANT_NAME), out rxData);
            if (result)
            {
                varintName = System.Text.Encoding.ASCII.GetString(rxData, 1, rxData.Length - 1).TrimEnd('\0');
            }
            else
                varintName = "";

            global::Helpers.Log.Log.WriteLine("GetVariantName: {0}", varintName);

            return varintName;
        }

        public string GetVariantSoftwareNumber()
        {
            string varintName;
            bool result;
            byte[] rxData;

            result = SendAndReceive(EBDSCommands.AuxCommands(EBDSprotocol.DEVICETYPE.BILL_RECYCLER,
                EBDSCommands.AuxSubtype.QUERY_ACCEPTOR_VARIANT_PARTNUMBER), out rxData);
            if (result)
            {
                varintName = System.Text.Encoding.ASCII.GetString(rxData, 1, rxData.Length - 1).TrimEnd('\0');
            }
            else
                varintName = "";

            global::Helpers.Log.Log.WriteLine("GetVariantSoftwareNumber: {0}", varintName);

            return varintName;
        }
        /// <summary>
        /// Same decoding as the other text queries; a failed exchange gives an empty string, not an
        /// exception.
        /// </summary>
        public string GetVariantID()
        {
            string variantID;
            bool result;
            byte[] rxData;

            result = SendAndReceive(EBDSCommands.AuxCommands(EBDSprotocol.DEVICETYPE.BILL_RECYCLER, EBDSCommands.AuxSubtype.QUERY_ACCEPTOR_VARIANT_ID), out rxData);
            if (result)
            {
                variantID = System.Text.Encoding.ASCII.GetString(rxData, 1, rxData.Length - 1).TrimEnd('\0');
            }
            else
                variantID = "";

            global::Helpers.Log.Log.WriteLine("GetVariantID: {0}", variantID);

            return variantID;
        }

        /// <summary>
        /// Same decoding as the other text queries, but a failed exchange throws after logging, not
        /// returning empty.
        /// </summary>
        public string GetSerialNumber()
        {
            string serialno;
            bool result;
            byte[] rxData;

            result = SendAndReceive(EBDSCommands.AuxCommands(EBDSprotocol.DEVICETYPE.BILL_RECYCLER,
                EBDSCommands.AuxSubtype.QUERY_ACCEPTOR_SERIALNUMBER), out rxData);
            if (result)
            {
                serialno = System.Text.Encoding.ASCII.GetString(rxData, 1, rxData.Length - 1).TrimEnd('\0');
            }
            else
                serialno = "";

            global::Helpers.Log.Log.WriteLine("GetSerialNumber: {0}", serialno);
            if (result == false)
                throw new Exception("Unable to get GetSerialNumber");
            return serialno;
        }

        /// <summary>
        /// Sends a soft reset. SetupDevice calls it after writing configuration options, and the
        /// device must then be rediscovered before it answers normally.
        /// </summary>
        public bool ResetAcceptor()
        {
            global::Helpers.Log.Log.WriteLine("ResetAcceptor");
            bool result;
            byte[] rxData;

            result = SendAndReceive(EBDSCommands.AuxCommands(EBDSprotocol.DEVICETYPE.BILL_RECYCLER,
                EBDSCommands.AuxSubtype.ACCEPTOR_SOFT_RESET), out rxData);

            return result;
        }

        /// <summary>
        /// Returns the option byte from reply byte 2 when the exchange succeeds and byte 1 is 0.
        /// Otherwise it returns −1. The short-circuit avoids indexing rxData, which is null after a
        /// failed exchange.
        /// </summary>
        public int ReadCustomerConfiguration(EBDSCommands.ConfigurationOption option)
        {
            int configByte;
            bool result;
            byte[] rxData;

            result = SendAndReceive(EBDSCommands.AuxCommands(EBDSprotocol.DEVICETYPE.BILL_RECYCLER,
                EBDSCommands.AuxSubtype.QUERY_CUSTOMER_CONFIGURATION_OPTION,
                new byte[] { (byte)option }), out rxData);

            result = result && rxData[1] == 0;

            if (result)
            {
                configByte = rxData[2];
            }
            else
                configByte = -1;

            // The InvalidIndex flag logs whether byte 1 was non-zero, and false when no usable
            // reply came back.
            global::Helpers.Log.Log.WriteLine("ReadCustomerConfiguration [{0}]: {1}, InvalidIndex:{2}", option.ToString(), (configByte == -1) ? "Error" : "0x" + configByte.ToString("X2"), rxData != null && rxData.Length > 1 && Convert.ToBoolean(rxData[1]));

            return configByte;
        }

        /// <summary>
        /// Writes one option byte. It succeeds only when the exchange works and reply byte 1 is 0,
        /// the same status check as the read.
        /// </summary>
        public bool WriteCustomerConfiguration(EBDSCommands.ConfigurationOption option, byte data)
        {
            bool result;
            byte[] rxData;

            result = SendAndReceive(EBDSCommands.AuxCommands(EBDSprotocol.DEVICETYPE.BILL_RECYCLER,
                EBDSCommands.AuxSubtype.SET_CUSTOMER_CONFIGURATION_OPTION,
new byte[] { (byte)option, data }), out rxData);

            result = result && rxData[1] == 0;

            global::Helpers.Log.Log.WriteLine("WriteCustomerConfiguration [{0}]: {1}", option.ToString(), "0x" + data.ToString("X2"));
            return result;
        }

        /// <summary>
        /// Same text decoding as the other queries, and like GetSerialNumber it throws when the
        /// exchange fails.
        /// </summary>
        public string GetDeviceType()
        {
            string devicetype;
            bool result;
            byte[] rxData;

            result = SendAndReceive(EBDSCommands.AuxCommands(EBDSprotocol.DEVICETYPE.BILL_RECYCLER,
                EBDSCommands.AuxSubtype.QUERY_ACCEPTOR_TYPE), out rxData);
            if (result)
            {
                devicetype = System.Text.Encoding.ASCII.GetString(rxData, 1, rxData.Length - 1).TrimEnd('\0');
            }
            else
                devicetype = "";

            global::Helpers.Log.Log.WriteLine("GetDeviceType: {0}", devicetype);
            if (result == false)
                throw new Exception("Unable to get GetDeviceType");
            return devicetype;
        }

        /// <summary>
        /// Resets the idle event first, so a later SetupDevice waits for a fresh idle status. It
        /// then stops polling before closing the port, so no poll runs against a closed port.
        /// </summary>
        public void Close()
        {
            _idlingEvent.Reset();
            StopPolling();
            if (_device != null)
            {
                _device.Close();
            }
        }
        #endregion


        #region Polling
        /// <summary>
        /// Asks the polling loop to end and waits up to one second for it to signal. On timeout it
        /// only logs. The state stays StopRequested, and StartPolling refuses until the loop
        /// finishes.
        /// </summary>
        public void StopPolling()
        {
            if (_threadPollingState == ThreadState.Running)
            {
                // Reset before the request, so a signal left from an earlier stop cannot satisfy
                // this wait.
                _pollStopRequest.Reset();

                _threadPollingState = ThreadState.StopRequested;
                global::Helpers.Log.Log.WriteLine("StopPolling request");
                if (_pollStopRequest.WaitOne(1000))
                {
                    global::Helpers.Log.Log.WriteLine("StopPolling done");
                }
                else
                    global::Helpers.Log.Log.WriteLine("StopPolling error");
            }
            else
            {
                global::Helpers.Log.Log.WriteLine("StopPolling request non executed [threadState={0}]", _threadPollingState.ToString());
            }
        }


        /// <summary>
        /// Starts the polling thread only from the Stopped state. The thread marks itself Running
        /// in DoPoll.
        /// </summary>
        public void StartPolling()
        {
            if (_threadPollingState == ThreadState.Stopped)
            {
                _threadPolling = new Thread(DoPoll);
                _threadPolling.IsBackground = true; // an open device does not keep the process alive
                _threadPolling.Start();
                global::Helpers.Log.Log.WriteLine("Polling started");
            }
            else
            {
                global::Helpers.Log.Log.WriteLine("StartPolling request non executed [threadState={0}]", _threadPollingState.ToString());
            }
        }

        /// <summary>
        /// Sends one omnibus poll, then sleeps, until StopPolling changes the state. A stop request
        /// is therefore seen within one poll plus 100 ms.
        /// </summary>
        void DoPoll()
        {
            // Set before the first poll so error statuses after a restart of polling are forwarded
            // to subscribers.
            _forceStatusChanged = true;
            _threadPollingState = ThreadState.Running;
            while (_threadPollingState == ThreadState.Running)
            {
                SendOmnibusCommand();
                Thread.Sleep(POLLING_INTERVAL);
            }
            _threadPollingState = ThreadState.Stopped;
            // The state goes to Stopped before the signal, so once StopPolling sees the signal,
            // StartPolling can start a new thread.
            _pollStopRequest.Set();
        }
        #endregion

        #region Omnibus
        /// <summary>
        /// Polls with the shared header and recycler control position and passes a valid reply to
        /// HandleMessageReply. All status, note and event handling for polls starts here, on
        /// whichever thread calls it.
        /// </summary>
        public bool SendOmnibusCommand()
        {
            bool result;
            byte[] rxData;

            result = SendAndReceive(EBDSExtendedCommands.RecyclerOmnibusCommand(EBDSprotocol.DEVICETYPE.BILL_RECYCLER, this._omnibusHeader, this._recyclerControls), out rxData);

            if (result)
            {
                this.HandleMessageReply(rxData);
            }
            return result;
        }
        #endregion


        #region Extended Commands
        /// <summary>
        /// Indexes outside 1 to 7 return false without sending anything. A reply must be an
        /// extended REQUEST_RECYCLER_NOTE_TABLE response before the table is parsed from byte 8.
        /// </summary>
        public bool GetNoteTable(int index, out NoteTable table)
        {
            table = null;
            bool result = false;
            if (index >= 1 && index <= 7)
            {
                byte[] responseData;
                result = SendAndReceive(EBDSExtendedCommands.RequestRecyclerNoteTable(EBDSprotocol.DEVICETYPE.BILL_RECYCLER, this._omnibusHeader, index), out responseData);
                result = result && EBDSprotocol.helpers.EbdsPacket.IsResponseType(responseData, EBDSprotocol.MessageType.EXTENDED_COMMANDS, EBDSprotocol.Subtypes.REQUEST_RECYCLER_NOTE_TABLE);
                if (result)
                    table = new NoteTable(responseData.Skip(8).ToArray());
            }
            return result;
        }
        /// <summary>
        /// The SET_DENOMINATION command enables a denomination to be recycled before it 
        /// is dispensed to the customer. This command enables (RECYCLING) a denomination 
        /// to be "recycled" and stored within the recycler's notes-to-float cassettes. This 
        /// command also allows a denomination to be disabled (INHIBIT) and cause the note 
        /// to be routed directly to the cashbox if accepted
        /// </summary>
        /// <param name="denominationsRoute"></param>
        /// <returns></returns>
        public bool SetDenominationRoute(BRITEVEX.dotnet.device.CashRoute[] denominationsRoute)
        {
            // The changes go to a clone, which replaces the table only after the device accepts
            // the new recycler mask, so a refused mask leaves local settings untouched.
            var newNoteDatasCopy = Helpers.GetClone(this._noteDatas);

            foreach (var denomination in denominationsRoute)
            {
                // First throws when no channel has this value, which aborts the whole call before
                // anything is sent.
                NoteData note = newNoteDatasCopy.First(x => x.Value == denomination.Denomination.Value);
                note.IsRecycling = (denomination.Route == BRITEVEX.dotnet.device.CashUnitKind.REC);
                // A route equal to the enum's default value marks the channel inhibited.
                note.IsInhibit = (denomination.Route == default(BRITEVEX.dotnet.device.CashUnitKind));
                note.Route = denomination.Route;
            }

            byte recyleMask = Helpers.GetRecyclerEnablesMask(newNoteDatasCopy);
            if (SetRecylerNoteValueEnables(recyleMask) == false)
                return false;

            _noteDatas = newNoteDatasCopy;
            this.SaveData();
            return true;
        }

        /// <summary>
        /// Succeeds only if the exchange works, the reply is an extended
        /// SET_RECYCLER_NOTE_VALUE_ENABLES response and reply byte 8 is 1.
        /// </summary>
        private bool SetRecylerNoteValueEnables(byte mask)
        {
            bool result;
            byte[] rxData;
            result = SendAndReceive(EBDSExtendedCommands.SetRecyclerNoteValueEnables(EBDSprotocol.DEVICETYPE.BILL_RECYCLER, this._omnibusHeader, mask), out rxData);
            result = result && EBDSprotocol.helpers.EbdsPacket.IsResponseType(rxData,
                  EBDSprotocol.MessageType.EXTENDED_COMMANDS,
                  EBDSprotocol.Subtypes.SET_RECYCLER_NOTE_VALUE_ENABLES) &&
                  (rxData[8] == 1);


            return result;
        }

        /// <summary>
        /// Sets float levels on a clone and commits only if every entry passes. A level is accepted
        /// if it is 0, or if the channel recycles and is either unlimited or at or below its max.
        /// For example, MaxLevel 50 with level 60 throws and nothing changes.
        /// </summary>
        public bool SetMinLevel(BRITEVEX.dotnet.device.CashLevel[] denominationsLevel)
        {
            List<NoteData> newNoteDatasCopy;
            lock (instanceDataLock)
            {
                newNoteDatasCopy = Helpers.GetClone(this._noteDatas);

                foreach (var level in denominationsLevel)
                {
                    NoteData note = newNoteDatasCopy.First(x => x.Value == level.Denomination.Value);
                    if (note != null)
                    {
                        if (level.Level == 0 || (note.IsRecycling && (note.MaxLevel == 0 || (level.Level <= note.MaxLevel && note.MaxLevel > 0))))
                        {

                            note.FloatLevel = level.Level;
                        }
                        else
                        {
                            throw new ArgumentException(string.Format("ERROR - the SET_DENOMINATION_MINLEVEL process has been aborted due to unable to set {0} to denomination '{1}' not in recycling mode", level.Level, level.Denomination.Value));
                        }
                    }
                }

                this._noteDatas = newNoteDatasCopy;
                StorageInstance.Save(this._noteDatas);
            }
            return true;
        }
        /// <summary>
        /// Looks up the channel for a value and returns the device's current capacity from its note
        /// table. It returns 0 when the query fails or the base value is empty. GetIndex may throw
        /// for an unknown value.
        /// </summary>
        private int GetCapacityLevelFromDefault(int denomination)
        {
            int maxCapacity = 0;
            int index = Helpers.GetIndex(this._noteDatas, denomination);
            NoteTable noteDefinition;
            if (this.GetNoteTable(index, out noteDefinition))
            {
                if (string.IsNullOrEmpty(noteDefinition.BaseValue))
                    maxCapacity = 0;
                else
                {
                    maxCapacity = noteDefinition.CurrentCapacity;
                }
            }

            return maxCapacity;
        }


        /// <summary>
        /// Sets max levels on a clone and commits only if every entry passes. A requested 0 means
        /// the device capacity. For example, with FloatLevel 30 and capacity 100, 0 becomes 100 and
        /// passes, while 20 is below the float level and throws.
        /// </summary>
        public bool SetMaxLevel(BRITEVEX.dotnet.device.CashLevel[] denominationsLevel)
        {
            List<NoteData> newNoteDatasCopy;
            lock (instanceDataLock)
            {
                newNoteDatasCopy = Helpers.GetClone(this._noteDatas);
                foreach (var level in denominationsLevel)
                {
                    NoteData note = newNoteDatasCopy.First(x => x.Value == level.Denomination.Value);
                    if (note != null)
                    {
                        int levelToSet = 0;
                        // Queries the device once per entry while holding the table lock.
                        int maxCapacity = GetCapacityLevelFromDefault(level.Denomination.Value);
                        //Zero is MaxCapacity
                        if (level.Level == 0)
                        {
                            levelToSet = maxCapacity;
                        }                        
                        else
                            levelToSet = level.Level;                        


                        // A resulting 0, for example from a failed capacity query, is always
                        // accepted and means no limit in HandleNoteEscrow.
                        if (levelToSet == 0 || (note.IsRecycling && levelToSet >= note.FloatLevel && levelToSet <= maxCapacity))
                        {
                            note.MaxLevel = levelToSet;
                        }
                        else
                        {
                            throw new ArgumentException(string.Format("ERROR - the SET_DENOMINATION_MAXLEVEL process has been aborted due to unable to set {0} to denomination '{1}' not in recycling mode", levelToSet, level.Denomination.Value));
                        }

                    }
                }

                this._noteDatas = newNoteDatasCopy;
                this.SaveData();
            }
            return true;
        }

        /// <summary>
        /// Counts of zero or less return false without sending. An unknown denomination makes
        /// GetIndex throw, which is logged and rethrown, while a failed exchange returns false.
        /// </summary>
        public bool DispenseBills(int denomination, int count)
        {
            Boolean result = false;
            if (count <= 0)
                return false;
            try
            {
                var channel = Helpers.GetIndex(this._noteDatas, denomination);

                OmnibusHeader omnibusHeader = new OmnibusHeader();
                Buffer.BlockCopy(_omnibusHeader.data, 0, omnibusHeader.data, 0, 3);
                byte[] rxData;
                result = SendAndReceive(
                    EBDSExtendedCommands.DispenseBills(EBDSprotocol.DEVICETYPE.BILL_RECYCLER, omnibusHeader, channel, count), out rxData);
            }
            catch (Exception ex)
            {
                global::Helpers.Log.Log.WriteLine("DispenseBills Exception: {0}", ex.Message.ToString());
                throw;
            }
            return result;
        }

        /// <summary>
        /// Refill mode is cleared before the count check, so even a rejected call leaves it off.
        /// 126 and 127 pass through as channel numbers; other values are looked up as
        /// denominations.
        /// </summary>
        public bool FloatBills(int denomination, int count)
        {
            Boolean result = false;
            this._refillMode = false;
            if (count <= 0)
                return false;
            try
            {
                var channel = denomination == 126 || denomination == 127 ? denomination : Helpers.GetIndex(this._noteDatas, denomination);

                OmnibusHeader omnibusHeader = new OmnibusHeader();
                Buffer.BlockCopy(_omnibusHeader.data, 0, omnibusHeader.data, 0, 3);
                byte[] rxData;
                result = SendAndReceive(
                    EBDSExtendedCommands.FloatBills(EBDSprotocol.DEVICETYPE.BILL_RECYCLER, omnibusHeader, channel, count), out rxData);
            }
            catch (Exception ex)
            {
                global::Helpers.Log.Log.WriteLine("FloatBills Exception: {0}", ex.Message.ToString());
                throw;
            }
            return result;
        }



        /// <summary>
        /// Sends CANCEL_DISPENSE with a copy of the current header. It returns false on a failed
        /// exchange and rethrows any other exception after logging it.
        /// </summary>
        public bool CancelDispense()
        {
            Boolean result = false;
            try
            {
                OmnibusHeader omnibusHeader = new OmnibusHeader();
                Buffer.BlockCopy(_omnibusHeader.data, 0, omnibusHeader.data, 0, 3);
                byte[] rxData;
                result = SendAndReceive(
                    EBDSExtendedCommands.WithSubtype(EBDSprotocol.Subtypes.CANCEL_DISPENSE, EBDSprotocol.DEVICETYPE.BILL_RECYCLER, omnibusHeader), out rxData);
            }
            catch (Exception ex)
            {
                global::Helpers.Log.Log.WriteLine("CancelDispense Exception: {0}", ex.Message.ToString());
                throw;
            }
            return result;
        }

        /// <summary>
        /// This command provides a snapshot of notes that are detected missing from the float units. The missing notes are reported as known missing notes.
        /// </summary>
        /// <param name="noteMissing"></param>
        /// <returns></returns>
        public bool MissingNoteReport(out byte[] noteMissing)
        {
            // The report payload starts at byte 8. Byte i holds the count for channel i + 1, as
            // read by HandleMissingNoteReport.
            OmnibusHeader omnibusHeader = new OmnibusHeader();
            Buffer.BlockCopy(_omnibusHeader.data, 0, omnibusHeader.data, 0, 3);

            bool result;
            byte[] rxData;
            result = SendAndReceive(EBDSExtendedCommands.MissingNoteReport(EBDSprotocol.DEVICETYPE.BILL_RECYCLER, omnibusHeader), out rxData);
            if (result)
                noteMissing = rxData.Skip(8).ToArray();
            else
                noteMissing = null;

            return result;
        }

        /// <summary>
        /// Throws when the exchange fails, so callers never get a report built from an empty reply.
        /// </summary>
        public LastCashMovementMovementSummaryReport GetLastCashMovementSummartReport()
        {
            byte[] rxData;

            bool result = this.LastCashMovementSummary(out rxData);
            if (result == false)
                throw new Exception("Unable to get LastCashMovementSummary");
            // The summary structure starts at offset 8 of the reply.
            return Helpers.ByteArrayToStructure<LastCashMovementMovementSummaryReport>(rxData.Skip(8).ToArray());
        }

        /// <summary>
        /// This command provides a snapshot of notes that have an up-to-date total count that were moved from a single source since the latest 255 CASH MOVEMENT events
        /// </summary>
        /// <param name="responseData"></param>
        /// <returns></returns>
        public bool LastCashMovementSummary(out byte[] responseData)
        {
            // Returns the whole raw reply, header included, so callers take the payload from
            // offset 8.
            OmnibusHeader omnibusHeader = new OmnibusHeader();
            Buffer.BlockCopy(_omnibusHeader.data, 0, omnibusHeader.data, 0, 3);


            bool result = SendAndReceive(EBDSExtendedCommands.WithSubtype(EBDSprotocol.Subtypes.LAST_CASH_MOVEMENT_SUMMARY,
                                         EBDSprotocol.DEVICETYPE.BILL_RECYCLER, omnibusHeader), out responseData);


            return result;
        }
        #endregion

        /// <summary>
        /// Maps a value to its channel through the current table; unknown values surface as
        /// whatever Helpers.GetIndex does.
        /// </summary>
        public int GetIndexNote(int amount)
        {
            return Helpers.GetIndex(this._noteDatas, amount);
        }

        /// <summary>
        /// True until an idle, not-disabled status is handled, and again after any non-idle status
        /// update.
        /// </summary>
        public bool IsBusy()
        {
            return _isBusy;
        }

        /// <summary>
        /// Sets the bezel mode. It succeeds only when the exchange works and reply byte 1 is 0.
        /// SetupDevice calls it with STANDARD and ignores the result.
        /// </summary>
        public bool SetBezel(EBDSCommands.BezelCode bezelCode)
        {
            bool result;
            byte[] rxData;
            result = SendAndReceive(EBDSCommands.AuxCommands(EBDSprotocol.DEVICETYPE.BILL_RECYCLER, EBDSCommands.AuxSubtype.SET_BEZEL, new byte[] { (byte)bezelCode }), out rxData);

            result = result && rxData[1] == 0;
            global::Helpers.Log.Log.WriteLine("SetBezel [{0}] result:{1}", bezelCode.ToString(), result);
            return result;
        }
    }

}
