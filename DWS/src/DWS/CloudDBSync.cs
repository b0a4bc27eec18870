/*
 * Keeps one shared instance that runs a background pass asking the database to mark transaction
 * log rows for sync and to move rows between the PENDING and SYNCED statuses. UpdateSettings
 * stores the batch settings, subscribes to the database's store event so each stored transaction
 * log calls StartSync, and starts a pass. StartSync creates a task only when none is running. A
 * pass repeats while each batch comes back full, pausing between batches, and ends on a short
 * batch or on cancellation. One lock object guards both instance creation and the task and token
 * pair.
 */
using Fennerex.Components.Diagnostics;
using Fennerex.Components.LanviLinManager;
using Fennerex.Components.LanviLinManager.Models;
using Newtonsoft.Json;
using System;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DWS
{
    public class CloudDBSync
    {
        /// <summary>
        /// Volatile so the second, unlocked null check in Instance sees an instance fully built by
        /// another thread.
        /// </summary>
        private static volatile CloudDBSync _Instance;
        private static object _SyncRoot = new Object();

        public static CloudDBSync Instance
        {
            get
            {
                if (_Instance == null)
                {
                    lock (_SyncRoot)
                    {
                        if (_Instance == null)
                            _Instance = new CloudDBSync();
                    }
                }

                return _Instance;
            }
        }

        /// <summary>
        /// The -1 defaults and null url fail isValidParams, so passes do nothing until
        /// UpdateSettings supplies valid values.
        /// </summary>
        string url = null;
        int maxAge = -1;
        int maxRow = -1;
        int intervalMilliseconds = 500;

        public void UpdateSettings(string url, int maxAge, int maxRow)
        {
            // Calls with unchanged values do nothing, not even start a pass.
            if (this.url != url || this.maxAge != maxAge || this.maxRow != maxRow)
            {
                this.url = url;
                this.maxAge = maxAge;
                this.maxRow = maxRow;
                Fennerex.Components.Diagnostics.Logger.WriteLine("CloudDBSync parameters was changed [apiUrl:{0}, maxAge:{1}, maxRow:{2}]", url, maxAge, maxRow);

                // Removing before adding keeps exactly one subscription however many times the
                // settings change.
                DbLanviLin.Instance.StoreTransactionLogEvent -= Instance_StoreTransactionLogEvent;
                DbLanviLin.Instance.StoreTransactionLogEvent += Instance_StoreTransactionLogEvent;

                StartSync();
            }
        }

        private void Instance_StoreTransactionLogEvent(object sender, EventArgs e)
        {
            StartSync();
        }

        Task _TaskSyncDB;
        CancellationTokenSource CtsCloudDBSync;


        public void StartSync()
        {
            lock (_SyncRoot)
            {
                // A trigger that arrives while a pass is running starts nothing.
                if (_TaskSyncDB == null || _TaskSyncDB.IsCompleted)
                {
                    CtsCloudDBSync?.Dispose();
                    CtsCloudDBSync = new CancellationTokenSource();
                    _TaskSyncDB = new Task(() => TaskSyncDB(CtsCloudDBSync.Token));
                    _TaskSyncDB.Start();
                }
            }
        }

        public void StopSync()
        {
            lock (_SyncRoot) CtsCloudDBSync?.Cancel();

            DbLanviLin.Instance.StoreTransactionLogEvent -= Instance_StoreTransactionLogEvent;
        }

        /// <summary>
        /// With maxRow 100: a batch of 100 rows waits intervalMilliseconds and loops, while 37 or 0
        /// rows ends the pass at once. The work runs synchronously inside the task, so a completed
        /// task is returned.
        /// </summary>
        private Task TaskSyncDB(CancellationToken cancellationToken)
        {
            if (isValidParams())
            {
                do
                {
                    var recordset = DbLanviLin.Instance.TransactionsLogMarkForSync(maxAge, maxRow);
                    if (recordset.Count() > 0)
                    {
                        Fennerex.Components.Diagnostics.Logger.WriteLine("Starting DB cloud sync");
                        DbLanviLin.Instance.TransactionsLogUpdateSyncStatus("PENDING", "SYNCED");
                    }

                    if (recordset.Count() != maxRow)
                        break;

                    // Cancel sets the wait handle, so this returns early and the loop condition
                    // then ends the pass.
                    cancellationToken.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(intervalMilliseconds));

                } while (!cancellationToken.IsCancellationRequested);
            }

            return Task.CompletedTask;
        }

        private bool isValidParams()
        {
            // maxAge may be 0, but maxRow must be at least 1.
            return maxAge >= 0 && maxRow > 0 && url != null;
        }

        /// <summary>
        /// Cancels the running pass and waits for its end, then starts a new task that picks up the
        /// re-flagged records. It returns the count given by the database call.
        /// </summary>
        public int ResyncAll()
        {
            lock (_SyncRoot) CtsCloudDBSync?.Cancel();

            int updated = DbLanviLin.Instance.TransactionsLogUpateResyncAll();

            // StartSync only replaces a completed task, so without this wait a pass that is still
            // finishing would keep a new one from starting.
            if (_TaskSyncDB != null) Task.WaitAny(_TaskSyncDB);

            StartSync();

            return updated;
        }
    }
}
