using BRITEVEX.dotnet.device;
using Fennerex.Components.LanviLinManager.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fennerex.Components.LanviLinManager.Models
{
    /// <summary>
    /// One completed operation of a device. SyncStatus goes null, then PENDING, then SYNCED.
    /// </summary>
    public class TransactionLog
    {
        public DateTime Timestamp;
        public CashUnitType CashUnitType;
        public OperationType OperationType;
        public ErrorCode ErrorCode;
        public string Data;
        public string SyncStatus;
    }
}

namespace Fennerex.Components.LanviLinManager
{
    /// <summary>
    /// The device's transactions log, kept in memory.
    /// </summary>
    public sealed class DbLanviLin
    {
        private static readonly Lazy<DbLanviLin> _instance = new Lazy<DbLanviLin>(() => new DbLanviLin());
        public static DbLanviLin Instance => _instance.Value;

        private readonly List<TransactionLog> _transactionsLog = new List<TransactionLog>();

        public event EventHandler StoreTransactionLogEvent;

        public void StoreTransactionLog(TransactionLog transaction)
        {
            lock (_transactionsLog) _transactionsLog.Add(transaction);
            StoreTransactionLogEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Marks as PENDING, oldest first, at most maxRow records not yet synced and at most
        /// maxAge days old, and returns them.
        /// </summary>
        public IEnumerable<TransactionLog> TransactionsLogMarkForSync(int maxAge, int maxRow)
        {
            var oldest = DateTime.UtcNow.AddDays(-maxAge);
            lock (_transactionsLog)
            {
                var batch = _transactionsLog.Where(x => x.SyncStatus == null && x.Timestamp >= oldest).OrderBy(x => x.Timestamp).Take(maxRow).ToList();
                batch.ForEach(x => x.SyncStatus = "PENDING");
                return batch;
            }
        }

        /// <summary>
        /// Moves every record in status from to status to; returns how many moved.
        /// </summary>
        public int TransactionsLogUpdateSyncStatus(string from, string to)
        {
            lock (_transactionsLog)
            {
                var records = _transactionsLog.Where(x => x.SyncStatus == from).ToList();
                records.ForEach(x => x.SyncStatus = to);
                return records.Count;
            }
        }

        /// <summary>
        /// Flags every record for a new sync; returns how many were flagged.
        /// </summary>
        public int TransactionsLogUpateResyncAll()
        {
            lock (_transactionsLog)
            {
                var records = _transactionsLog.Where(x => x.SyncStatus != null).ToList();
                records.ForEach(x => x.SyncStatus = null);
                return records.Count;
            }
        }
    }
}
