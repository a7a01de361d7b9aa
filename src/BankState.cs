namespace ELNEVEX.ScrapBank
{
    /// <summary>
    /// The in-memory Scrap Money. SavedBalance is the figure last loaded from or written to the
    /// save; Dirty is set by any change made since then and cleared when the balance is saved or
    /// loaded again. A client has no save and learns the balance only through SetBalanceLocal.
    /// </summary>
    internal static class BankState
    {
        internal static long Balance { get; private set; }
        internal static long SavedBalance { get; private set; }
        internal static bool Loaded { get; private set; }
        internal static bool SaveHealthy { get; private set; } = true;
        internal static bool Dirty { get; private set; }

        /// <summary>
        /// Locks every transaction until the save is loaded again from a restored snapshot or
        /// reset.
        /// </summary>
        internal static bool RecoveryRequired { get; set; }

        internal static void SetLoaded(long balance)
        {
            Balance = balance;
            SavedBalance = balance;
            Loaded = true;
            SaveHealthy = true;
            Dirty = false;
        }

        internal static void SetBalanceLocal(long balance)
        {
            Balance = balance;
            Loaded = true;
            Dirty = true;
        }

        internal static void MarkSaveFailure(string error)
        {
            SaveHealthy = false;
        }

        internal static void ResetLocal()
        {
            Balance = 0L;
            SavedBalance = 0L;
            Loaded = false;
            SaveHealthy = true;
            Dirty = false;
            RecoveryRequired = false;
        }
    }
}
