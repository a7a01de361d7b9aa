/*
 * Keeps the bank balance inside the game's current ES3 save file and wraps each change in
 * crash-recovery journals. Store and sale operations write a journal first, then a commit marker
 * "txId|balance", then the balance. After an interruption, TryGetStorePending, TryGetSalePending
 * and TryReadCommit show whether the balance write was reached. A rollback copy of the whole save
 * plus a small commit file tie the balance to the game's own save, and TryLoadBalance runs
 * TryRestoreVanillaRollbackSnapshot first to finish or undo that pair. Balance writes are read
 * back and compared, and most failures are reported to BankState.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ELNEVEX.ScrapBank
{
    /// <summary>
    /// Holds the STORE journal as TryGetStorePending reads it back. The constructor turns null
    /// records and a null commit into empty values, so callers can index and compare them without
    /// null checks.
    /// </summary>
    internal readonly struct StorePending
    {
        internal readonly string TxId;
        internal readonly long OldBalance;
        internal readonly string[] Records;
        internal readonly string Commit;

        internal StorePending(string txId, long oldBalance, string[] records, string commit)
        {
            TxId = txId;
            OldBalance = oldBalance;
            Records = records ?? Array.Empty<string>();
            Commit = commit ?? string.Empty;
        }
    }

    /// <summary>
    /// Holds the before and after figures of one sale journal. It round-trips through Serialize and
    /// TryParse as the single payload string under SalePayloadKey, and TxId together with
    /// NewBalance forms its commit marker.
    /// </summary>
    internal readonly struct SalePending
    {
        internal readonly string TxId;
        internal readonly long OldBalance;
        internal readonly long NewBalance;
        internal readonly int OldCredits;
        internal readonly int NewCredits;
        internal readonly int OldQuota;
        internal readonly int NewQuota;
        internal readonly int Profit;

        internal SalePending(string txId, long oldBalance, long newBalance, int oldCredits, int newCredits, int oldQuota, int newQuota, int profit)
        {
            TxId = txId;
            OldBalance = oldBalance;
            NewBalance = newBalance;
            OldCredits = oldCredits;
            NewCredits = newCredits;
            OldQuota = oldQuota;
            NewQuota = newQuota;
            Profit = profit;
        }

        /// <summary>
        /// Joins the eight fields with '|' in declaration order. For example, TxId "123", balances
        /// 500 and 300, credits 100 and 300, quotas 900 and 900 and profit 200 give
        /// "123|500|300|100|300|900|900|200". TryParse expects exactly this order.
        /// </summary>
        internal string Serialize()
        {
            return string.Join("|",
                TxId,
                OldBalance,
                NewBalance,
                OldCredits,
                NewCredits,
                OldQuota,
                NewQuota,
                Profit);
        }

        /// <summary>
        /// Accepts only exactly eight parts with a non-blank id. If any number fails to parse, or a
        /// stray '|' changes the part count, it returns false and sale stays at default.
        /// </summary>
        internal static bool TryParse(string payload, out SalePending sale)
        {
            sale = default;
            string[] parts = (payload ?? string.Empty).Split('|');
            if (parts.Length != 8 || string.IsNullOrWhiteSpace(parts[0]))
            {
                return false;
            }

            if (!long.TryParse(parts[1], out long oldBalance)
                || !long.TryParse(parts[2], out long newBalance)
                || !int.TryParse(parts[3], out int oldCredits)
                || !int.TryParse(parts[4], out int newCredits)
                || !int.TryParse(parts[5], out int oldQuota)
                || !int.TryParse(parts[6], out int newQuota)
                || !int.TryParse(parts[7], out int profit))
            {
                return false;
            }

            sale = new SalePending(parts[0], oldBalance, newBalance, oldCredits, newCredits, oldQuota, newQuota, profit);
            return true;
        }
    }

    internal static class SaveStore
    {
        /// <summary>
        /// These keys live inside the game's save file. LegacyBalanceKey is only read by
        /// TryLoadBalance, which copies it to BalanceKey when BalanceKey is absent.
        /// </summary>
        internal const string BalanceKey = "ELNEVEX.ScrapBank.Balance.v2";
        private const string LegacyBalanceKey = "ELNEVEX.ScrapBank.Balance.v1";
        private const string StoreActiveKey = "ELNEVEX.ScrapBank.Store.Active.v2";
        private const string StoreTxKey = "ELNEVEX.ScrapBank.Store.Tx.v2";
        private const string StoreOldBalanceKey = "ELNEVEX.ScrapBank.Store.OldBalance.v2";
        private const string StoreRecordsKey = "ELNEVEX.ScrapBank.Store.Records.v2";
        private const string StoreCommitKey = "ELNEVEX.ScrapBank.Store.Commit.v2";
        private const string SaleActiveKey = "ELNEVEX.ScrapBank.Sale.Active.v2";
        private const string SalePayloadKey = "ELNEVEX.ScrapBank.Sale.Payload.v2";
        private const string SaleCommitKey = "ELNEVEX.ScrapBank.Sale.Commit.v2";
        private const string CheckpointActiveKey = "ELNEVEX.ScrapBank.Checkpoint.Active.v1";
        private const string CheckpointBalanceKey = "ELNEVEX.ScrapBank.Checkpoint.Balance.v1";

        /// <summary>
        /// Name of the active game save. It throws when none is set, and the callers here read it
        /// inside try blocks that turn that into a false result or a warning.
        /// </summary>
        private static string FileName
        {
            get
            {
                if (GameNetworkManager.Instance == null || string.IsNullOrWhiteSpace(GameNetworkManager.Instance.currentSaveFileName))
                {
                    throw new InvalidOperationException("Current Lethal Company save file is not available.");
                }

                return GameNetworkManager.Instance.currentSaveFileName;
            }
        }

        /// <summary>
        /// Side files sit next to the save: a save "Save1" gives "Save1.scrapbank.rollback" and
        /// "Save1.scrapbank.commit". The commit file holds only the Active flag and Balance keys
        /// below.
        /// </summary>
        private const string RollbackSuffix = ".scrapbank.rollback";
        private const string CommitSuffix = ".scrapbank.commit";
        private const string CommitActiveKey = "Active";
        private const string CommitBalanceKey = "Balance";

        private static string RollbackFileName
        {
            get { return FileName + RollbackSuffix; }
        }

        private static string CommitFileName
        {
            get { return FileName + CommitSuffix; }
        }

        /// <summary>
        /// Checks the save name directly so the FileName throw is avoided; any other error also
        /// reads as "no snapshot".
        /// </summary>
        internal static bool HasVanillaRollbackSnapshot()
        {
            try
            {
                if (GameNetworkManager.Instance == null || string.IsNullOrWhiteSpace(GameNetworkManager.Instance.currentSaveFileName))
                {
                    return false;
                }

                return ES3.FileExists(RollbackFileName);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the current save to the rollback file unless one already exists, so the first
        /// snapshot is kept until a commit or restore deletes it. A leftover commit file is deleted
        /// before copying. Otherwise TryRestoreVanillaRollbackSnapshot would see an active commit
        /// file and finish that commit instead of restoring this snapshot.
        /// </summary>
        internal static bool TryCreateVanillaRollbackSnapshot(out string error)
        {
            error = string.Empty;
            try
            {
                string fileName = FileName;
                string rollbackFile = RollbackFileName;
                string commitFile = CommitFileName;
                if (ES3.FileExists(rollbackFile))
                {
                    return true;
                }

                // Without a save on disk there is nothing to roll back to, so this is reported as
                // an error rather than skipped.
                if (!ES3.FileExists(fileName))
                {
                    throw new InvalidOperationException("The current vanilla save file does not exist yet.");
                }

                if (ES3.FileExists(commitFile))
                {
                    ES3.DeleteFile(commitFile);
                }

                ES3.CopyFile(fileName, rollbackFile);
                if (!ES3.FileExists(rollbackFile))
                {
                    throw new InvalidOperationException("Rollback snapshot copy was not created.");
                }

                Plugin.Log.LogInfo($"[Save] Captured last vanilla save snapshot before ScrapBank transaction: {fileName}");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                Plugin.Log.LogError($"Could not create vanilla rollback snapshot: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Order matters here. The commit file gets the balance and Active flag first, then the
        /// balance goes into the save, and only after the read-back matches are both side files
        /// removed. If the process stops after the commit file is written, the next
        /// TryRestoreVanillaRollbackSnapshot completes this balance instead of restoring the old
        /// snapshot.
        /// </summary>
        internal static bool TryCommitAtVanillaSave(long balance, out string error)
        {
            error = string.Empty;
            balance = Math.Max(0L, balance);

            try
            {
                string fileName = FileName;
                string rollbackFile = RollbackFileName;
                string commitFile = CommitFileName;

                // A stale commit file is removed first so its old Active flag and balance cannot
                // pair with this commit.
                if (ES3.FileExists(commitFile))
                {
                    ES3.DeleteFile(commitFile);
                }

                ES3.Save<long>(CommitBalanceKey, balance, commitFile);
                ES3.Save<bool>(CommitActiveKey, true, commitFile);
                ES3.Save<long>(BalanceKey, balance, fileName);
                long readBalance = ES3.Load<long>(BalanceKey, fileName, long.MinValue);
                if (readBalance != balance)
                {
                    throw new InvalidOperationException($"Balance verification failed. wrote={balance}, read={readBalance}");
                }

                if (ES3.FileExists(rollbackFile)) ES3.DeleteFile(rollbackFile);
                if (ES3.FileExists(commitFile)) ES3.DeleteFile(commitFile);

                BankState.SetLoaded(balance);
                Plugin.Log.LogInfo($"[Save] ScrapBank committed with vanilla SaveGame: ${balance:N0}.");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                BankState.MarkSaveFailure(error);
                Plugin.Log.LogError($"Failed committing ScrapBank with vanilla SaveGame: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Recovery at load. With no rollback file nothing is pending, and it returns true. An
        /// active commit file means a commit stopped after its journal was written, so that balance
        /// is written into the save and both side files are removed. Otherwise the snapshot
        /// replaces the whole save file, undoing everything written since the snapshot, not just
        /// the bank keys.
        /// </summary>
        internal static bool TryRestoreVanillaRollbackSnapshot(out string error)
        {
            error = string.Empty;
            try
            {
                string fileName = FileName;
                string rollbackFile = RollbackFileName;
                string commitFile = CommitFileName;
                if (!ES3.FileExists(rollbackFile))
                {
                    return true;
                }

                if (ES3.FileExists(commitFile) && ES3.Load<bool>(CommitActiveKey, commitFile, false))
                {
                    // The balance is clamped to zero or more, and a missing key reads as 0.
                    long commitBalance = Math.Max(0L, ES3.Load<long>(CommitBalanceKey, commitFile, 0L));
                    ES3.Save<long>(BalanceKey, commitBalance, fileName);
                    if (ES3.Load<long>(BalanceKey, fileName, long.MinValue) != commitBalance)
                    {
                        throw new InvalidOperationException("Could not finish interrupted vanilla-save bank commit.");
                    }

                    ES3.DeleteFile(rollbackFile);
                    ES3.DeleteFile(commitFile);
                    Plugin.Log.LogWarning($"[Save] Finished interrupted ScrapBank vanilla-save commit: ${commitBalance:N0}.");
                    return true;
                }

                // The save is deleted before the copy so the result is the snapshot alone. The
                // existence check after copying is the only verification.
                if (ES3.FileExists(fileName))
                {
                    ES3.DeleteFile(fileName);
                }

                ES3.CopyFile(rollbackFile, fileName);
                if (!ES3.FileExists(fileName))
                {
                    throw new InvalidOperationException("Rollback snapshot could not be restored.");
                }

                // Side files are removed only after the save is back, so a stop between copy and
                // delete just repeats the restore on the next load.
                ES3.DeleteFile(rollbackFile);
                if (ES3.FileExists(commitFile))
                {
                    ES3.DeleteFile(commitFile);
                }

                Plugin.Log.LogWarning("[Save] Restored last vanilla save because ScrapBank changes were never autosaved.");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                Plugin.Log.LogError($"Could not restore vanilla rollback snapshot: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Deletes each side file only if present; errors are logged as a warning and not rethrown.
        /// </summary>
        internal static void ClearVanillaRollbackFiles()
        {
            try
            {
                string rollbackFile = RollbackFileName;
                string commitFile = CommitFileName;
                if (ES3.FileExists(rollbackFile)) ES3.DeleteFile(rollbackFile);
                if (ES3.FileExists(commitFile)) ES3.DeleteFile(commitFile);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not clear ScrapBank rollback files: " + ex.Message);
            }
        }

        /// <summary>
        /// Loading runs recovery in order: first the rollback and commit side files, then the
        /// checkpoint journal, then the balance read. A failed rollback recovery aborts the load,
        /// so the balance is never read from a save that may still be half-committed.
        /// </summary>
        internal static bool TryLoadBalance(out long balance, out string error)
        {
            balance = 0L;
            error = string.Empty;
            try
            {
                string fileName = FileName;
                if (!TryRestoreVanillaRollbackSnapshot(out string rollbackError))
                {
                    throw new InvalidOperationException("Rollback recovery failed: " + rollbackError);
                }

                // An active checkpoint means TryCommitVanillaCheckpoint stopped between writing
                // its journal and clearing it. Its journaled balance is reapplied and verified
                // before the normal read below.
                if (ES3.Load<bool>(CheckpointActiveKey, fileName, false))
                {
                    long committedBalance = Math.Max(0L, ES3.Load<long>(CheckpointBalanceKey, fileName, 0L));
                    ES3.Save<long>(BalanceKey, committedBalance, fileName);
                    long readBack = ES3.Load<long>(BalanceKey, fileName, long.MinValue);
                    if (readBack != committedBalance)
                    {
                        throw new InvalidOperationException($"Checkpoint recovery verification failed. wrote={committedBalance}, read={readBack}");
                    }
                    DeleteKeys(CheckpointActiveKey, CheckpointBalanceKey);
                    Plugin.Log.LogWarning($"Recovered ScrapBank checkpoint balance: ${committedBalance:N0}.");
                }

                // If neither key exists, balance stays 0. A legacy value, when found, is copied to
                // BalanceKey so later loads use the current key.
                if (ES3.KeyExists(BalanceKey, fileName))
                {
                    balance = Math.Max(0L, ES3.Load<long>(BalanceKey, fileName, 0L));
                }
                else if (ES3.KeyExists(LegacyBalanceKey, fileName))
                {
                    balance = Math.Max(0L, ES3.Load<long>(LegacyBalanceKey, fileName, 0L));
                    ES3.Save<long>(BalanceKey, balance, fileName);
                }

                BankState.SetLoaded(balance);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                BankState.MarkSaveFailure(error);
                Plugin.Log.LogError($"Failed loading ScrapBank balance: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Negatives are clamped to 0, so -50 is saved as 0. The read-back uses long.MinValue as
        /// its default, so a write that did not land shows as a mismatch. BankState sees the new
        /// balance only after the check passes.
        /// </summary>
        internal static bool TrySaveBalance(long balance, out string error)
        {
            error = string.Empty;
            balance = Math.Max(0L, balance);
            try
            {
                string fileName = FileName;
                ES3.Save<long>(BalanceKey, balance, fileName);
                long readBack = ES3.Load<long>(BalanceKey, fileName, long.MinValue);
                if (readBack != balance)
                {
                    throw new InvalidOperationException($"Balance verification failed. wrote={balance}, read={readBack}");
                }

                BankState.SetLoaded(balance);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                BankState.MarkSaveFailure(error);
                Plugin.Log.LogError($"Failed saving ScrapBank balance: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Two-step write in one file. The checkpoint journal (balance, then Active flag) is
        /// written and checked before BalanceKey changes, and it is removed only after the balance
        /// reads back. An interruption in between leaves the journal active for TryLoadBalance to
        /// reapply.
        /// </summary>
        internal static bool TryCommitVanillaCheckpoint(long balance, out string error)
        {
            error = string.Empty;
            balance = Math.Max(0L, balance);
            try
            {
                string fileName = FileName;
                ES3.Save<long>(CheckpointBalanceKey, balance, fileName);
                ES3.Save<bool>(CheckpointActiveKey, true, fileName);
                if (!ES3.Load<bool>(CheckpointActiveKey, fileName, false)
                    || ES3.Load<long>(CheckpointBalanceKey, fileName, long.MinValue) != balance)
                {
                    throw new InvalidOperationException("Checkpoint journal verification failed.");
                }
                ES3.Save<long>(BalanceKey, balance, fileName);
                long readBack = ES3.Load<long>(BalanceKey, fileName, long.MinValue);
                if (readBack != balance)
                {
                    throw new InvalidOperationException($"Checkpoint balance verification failed. wrote={balance}, read={readBack}");
                }
                DeleteKeys(CheckpointActiveKey, CheckpointBalanceKey);
                BankState.SetLoaded(balance);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                BankState.MarkSaveFailure(error);
                Plugin.Log.LogError($"Failed committing ScrapBank at vanilla checkpoint: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Makes an optional ES3 backup of the save, gated by BackupBeforeStore. A missing save
        /// file is skipped, and errors only log a warning, so a failed backup does not stop the
        /// caller.
        /// </summary>
        internal static void BackupIfEnabled()
        {
            if (!ScrapBankConfig.BackupBeforeStore.Value)
            {
                return;
            }

            try
            {
                string fileName = FileName;
                if (ES3.FileExists(fileName))
                {
                    ES3.CreateBackup(fileName);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not create save backup: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens a STORE journal whose id is the current UTC tick count as an invariant-culture
        /// string. The Active flag is written last, so the journal is not marked active before its
        /// id, old balance and records are stored. The read-back compares only the flag, the id and
        /// the record count.
        /// </summary>
        internal static bool TryBeginStore(long oldBalance, string[] records, out string txId, out string error)
        {
            txId = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
            error = string.Empty;
            try
            {
                string fileName = FileName;
                ES3.Save<string>(StoreTxKey, txId, fileName);
                ES3.Save<long>(StoreOldBalanceKey, oldBalance, fileName);
                ES3.Save<string[]>(StoreRecordsKey, records ?? Array.Empty<string>(), fileName);
                ES3.Save<bool>(StoreActiveKey, true, fileName);

                bool active = ES3.Load<bool>(StoreActiveKey, fileName, false);
                string storedTx = ES3.Load<string>(StoreTxKey, fileName, string.Empty);
                string[] storedRecords = ES3.Load<string[]>(StoreRecordsKey, fileName, Array.Empty<string>());

                if (!active || storedTx != txId || storedRecords.Length != (records?.Length ?? 0))
                {
                    throw new InvalidOperationException("STORE journal verification failed.");
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                BankState.MarkSaveFailure(error);
                Plugin.Log.LogError($"Could not create STORE journal: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Refuses to write unless the journal is still active with the same id, so one
        /// transaction's records never overwrite another's. The new records must read back equal
        /// element by element.
        /// </summary>
        internal static bool TryReplaceStoreRecords(string txId, string[] records, out string error)
        {
            error = string.Empty;
            try
            {
                string fileName = FileName;
                bool active = ES3.Load<bool>(StoreActiveKey, fileName, false);
                string storedTx = ES3.Load<string>(StoreTxKey, fileName, string.Empty);
                if (!active || storedTx != txId)
                {
                    throw new InvalidOperationException("STORE journal changed while transaction was running.");
                }

                ES3.Save<string[]>(StoreRecordsKey, records ?? Array.Empty<string>(), fileName);
                string[] readBack = ES3.Load<string[]>(StoreRecordsKey, fileName, Array.Empty<string>());
                if (!readBack.SequenceEqual(records ?? Array.Empty<string>()))
                {
                    throw new InvalidOperationException("STORE removed-item journal verification failed.");
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                BankState.MarkSaveFailure(error);
                Plugin.Log.LogError($"Could not update STORE journal: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Writes the marker "txId|balance" before the balance. Once the marker is stored, a reader
        /// of the pending journal can learn through TryReadCommit which balance this transaction
        /// meant to leave. Failures from TrySaveBalance come back through error.
        /// </summary>
        internal static bool TryCommitStore(string txId, long newBalance, out string error)
        {
            error = string.Empty;
            try
            {
                string fileName = FileName;
                string marker = MakeCommit(txId, newBalance);
                ES3.Save<string>(StoreCommitKey, marker, fileName);
                if (ES3.Load<string>(StoreCommitKey, fileName, string.Empty) != marker)
                {
                    throw new InvalidOperationException("STORE commit-marker verification failed.");
                }

                if (!TrySaveBalance(newBalance, out error))
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                BankState.MarkSaveFailure(error);
                Plugin.Log.LogError($"Could not commit STORE: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Returns false both when no journal is active or its id is blank and when reading fails;
        /// only a read failure calls MarkSaveFailure. Missing fields read as 0 or empty.
        /// </summary>
        internal static bool TryGetStorePending(out StorePending pending)
        {
            pending = default;
            try
            {
                string fileName = FileName;
                bool active = ES3.Load<bool>(StoreActiveKey, fileName, false);
                if (!active)
                {
                    return false;
                }

                string txId = ES3.Load<string>(StoreTxKey, fileName, string.Empty);
                if (string.IsNullOrWhiteSpace(txId))
                {
                    return false;
                }

                long oldBalance = ES3.Load<long>(StoreOldBalanceKey, fileName, 0L);
                string[] records = ES3.Load<string[]>(StoreRecordsKey, fileName, Array.Empty<string>());
                string commit = ES3.Load<string>(StoreCommitKey, fileName, string.Empty);
                pending = new StorePending(txId, oldBalance, records, commit);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Could not read STORE journal: {ex}");
                BankState.MarkSaveFailure(ex.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Removes every STORE key, including the commit marker. DeleteKeys catches its own errors,
        /// so this call does not throw.
        /// </summary>
        internal static void ClearStorePending()
        {
            DeleteKeys(StoreActiveKey, StoreTxKey, StoreOldBalanceKey, StoreRecordsKey, StoreCommitKey);
        }

        /// <summary>
        /// The payload is written before the Active flag, so an active flag has a payload beside
        /// it. Both are read back and compared.
        /// </summary>
        internal static bool TryBeginSale(SalePending sale, out string error)
        {
            error = string.Empty;
            try
            {
                string fileName = FileName;
                string payload = sale.Serialize();
                ES3.Save<string>(SalePayloadKey, payload, fileName);
                ES3.Save<bool>(SaleActiveKey, true, fileName);
                if (!ES3.Load<bool>(SaleActiveKey, fileName, false)
                    || ES3.Load<string>(SalePayloadKey, fileName, string.Empty) != payload)
                {
                    throw new InvalidOperationException("SALE journal verification failed.");
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                BankState.MarkSaveFailure(error);
                Plugin.Log.LogError($"Could not create SALE journal: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Follows the same marker-then-balance order as TryCommitStore, using the sale's
        /// NewBalance.
        /// </summary>
        internal static bool TryCommitSaleBank(SalePending sale, out string error)
        {
            error = string.Empty;
            try
            {
                string fileName = FileName;
                string marker = MakeCommit(sale.TxId, sale.NewBalance);
                ES3.Save<string>(SaleCommitKey, marker, fileName);
                if (ES3.Load<string>(SaleCommitKey, fileName, string.Empty) != marker)
                {
                    throw new InvalidOperationException("SALE commit-marker verification failed.");
                }

                return TrySaveBalance(sale.NewBalance, out error);
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                BankState.MarkSaveFailure(error);
                Plugin.Log.LogError($"Could not commit SALE bank debit: {ex}");
                return false;
            }
        }

        /// <summary>
        /// committed is true only when the stored marker equals what TryCommitSaleBank would write
        /// for this sale. For example, id "123" with NewBalance 300 needs the marker "123|300". An
        /// unparsable payload counts as a read failure: false is returned and BankState is marked.
        /// </summary>
        internal static bool TryGetSalePending(out SalePending sale, out bool committed)
        {
            sale = default;
            committed = false;
            try
            {
                string fileName = FileName;
                if (!ES3.Load<bool>(SaleActiveKey, fileName, false))
                {
                    return false;
                }

                string payload = ES3.Load<string>(SalePayloadKey, fileName, string.Empty);
                if (!SalePending.TryParse(payload, out sale))
                {
                    throw new InvalidOperationException("SALE journal payload is invalid.");
                }

                committed = ES3.Load<string>(SaleCommitKey, fileName, string.Empty) == MakeCommit(sale.TxId, sale.NewBalance);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Could not read SALE journal: {ex}");
                BankState.MarkSaveFailure(ex.GetBaseException().Message);
                return false;
            }
        }

        internal static void ClearSalePending()
        {
            DeleteKeys(SaleActiveKey, SalePayloadKey, SaleCommitKey);
        }

        /// <summary>
        /// Wipes every key this class uses in the save, both side files, and the in-memory state
        /// through BankState.ResetLocal.
        /// </summary>
        internal static void ResetSaveData()
        {
            DeleteKeys(
                BalanceKey,
                LegacyBalanceKey,
                StoreActiveKey,
                StoreTxKey,
                StoreOldBalanceKey,
                StoreRecordsKey,
                StoreCommitKey,
                SaleActiveKey,
                SalePayloadKey,
                SaleCommitKey,
                CheckpointActiveKey,
                CheckpointBalanceKey);
            ClearVanillaRollbackFiles();
            BankState.ResetLocal();
        }

        /// <summary>
        /// Encodes one stored item as "value:base64(UTF-8 name)" so a ':' in the name cannot break
        /// parsing. For example, "Bolt" worth 30 gives "30:Qm9sdA==". A negative value is written
        /// as 0, and a null name becomes "Unknown".
        /// </summary>
        internal static string MakeItemRecord(string name, int value)
        {
            string safeName = name ?? "Unknown";
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(safeName));
            return Math.Max(0, value).ToString(CultureInfo.InvariantCulture) + ":" + encoded;
        }

        /// <summary>
        /// Splits at the first ':', which base64 text cannot contain. A missing ':' or an empty
        /// value part (split 0) fails. A negative number still parses and is raised to 0 on
        /// success.
        /// </summary>
        internal static bool TryParseItemRecord(string record, out string name, out int value)
        {
            name = "Unknown";
            value = 0;
            if (string.IsNullOrWhiteSpace(record))
            {
                return false;
            }

            int split = record.IndexOf(':');
            if (split <= 0)
            {
                return false;
            }

            if (!int.TryParse(record.Substring(0, split), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return false;
            }

            // Convert.FromBase64String throws on malformed text; the catch turns that into false
            // with name left as "Unknown".
            try
            {
                byte[] bytes = Convert.FromBase64String(record.Substring(split + 1));
                name = Encoding.UTF8.GetString(bytes);
                value = Math.Max(0, value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a marker built by MakeCommit and returns the balance only when the text before the
        /// first '|' equals txId. For example, "123|1500" gives 1500 for txId "123", and returns
        /// false for "124".
        /// </summary>
        internal static bool TryReadCommit(string commit, string txId, out long balance)
        {
            balance = 0L;
            if (string.IsNullOrWhiteSpace(commit))
            {
                return false;
            }

            int split = commit.IndexOf('|');
            if (split <= 0)
            {
                return false;
            }

            string token = commit.Substring(0, split);
            if (token != txId)
            {
                return false;
            }

            string amount = commit.Substring(split + 1);
            return long.TryParse(amount, NumberStyles.Integer, CultureInfo.InvariantCulture, out balance);
        }

        private static string MakeCommit(string txId, long balance)
        {
            return txId + "|" + balance.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Deletes only keys that exist. The first error ends the loop, leaving any later keys in
        /// place, and is logged as a warning.
        /// </summary>
        private static void DeleteKeys(params string[] keys)
        {
            try
            {
                string fileName = FileName;
                foreach (string key in keys)
                {
                    if (ES3.KeyExists(key, fileName))
                    {
                        ES3.DeleteKey(key, fileName);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not clear ScrapBank save keys: " + ex.Message);
            }
        }
    }
}
