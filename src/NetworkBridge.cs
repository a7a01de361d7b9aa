/*
 * Runs a client's bank operations on the host over Netcode named messages. A client's Request
 * method writes its arguments and sends them to the server id. The host handler installed by
 * EnsureRegistered reads them back in the same order, calls ScrapBankManager, and answers only the
 * sender. Host broadcasts of balance and world state go to all clients, whose handlers write them
 * into BankState or ScrapBankManager. A peer gets the host or the client handlers depending on
 * whether it is the server at registration time, and every message travels reliable and sequenced.
 */
using System;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;

namespace ELNEVEX.ScrapBank
{
    /// <summary>
    /// Carries a client's requests to the host over named messages, runs them there through the
    /// same ScrapBankManager calls the host's terminal makes, and answers the client that asked.
    /// The host's balance and world-state broadcasts reach every client.
    /// </summary>
    internal static class NetworkBridge
    {
        /// <summary>
        /// Each message is matched to its handler by this string alone, so the host and the client
        /// must use identical names.
        /// </summary>
        private const string StoreAllMessage = "ELNEVEX.ScrapBank.StoreAll";
        private const string StoreAmountMessage = "ELNEVEX.ScrapBank.StoreAmount";
        private const string StoreItemMessage = "ELNEVEX.ScrapBank.StoreItem";
        private const string StoreItemGroupMessage = "ELNEVEX.ScrapBank.StoreItemGroup";
        private const string SellMessage = "ELNEVEX.ScrapBank.Sell";
        private const string SyncMessage = "ELNEVEX.ScrapBank.Sync";
        private const string StoreResultMessage = "ELNEVEX.ScrapBank.StoreResult";
        private const string SellResultMessage = "ELNEVEX.ScrapBank.SellResult";
        private const string BalanceMessage = "ELNEVEX.ScrapBank.Balance";
        private const string WorldStateMessage = "ELNEVEX.ScrapBank.WorldState";

        /// <summary>
        /// Matches the BeginStore methods: they return false with immediateMessage when a store
        /// cannot start, and otherwise hand the result to completed.
        /// </summary>
        private delegate bool StoreStarter(Action<ScrapBankManager.StoreResult> completed, out string immediateMessage);

        // The messaging manager is new for each network session, so handlers are registered again
        // whenever it changes.
        private static CustomMessagingManager _registeredOn;

        internal static void EnsureRegistered()
        {
            NetworkManager manager = NetworkManager.Singleton;
            // This runs at every round start; skipping an unchanged messaging manager keeps the
            // same handlers from being registered on it twice.
            if (manager == null || manager.CustomMessagingManager == null || manager.CustomMessagingManager == _registeredOn)
            {
                return;
            }

            CustomMessagingManager messaging = manager.CustomMessagingManager;
            _registeredOn = messaging;
            // The role is read only once, here: a peer that is not the server at this moment gets
            // the client handlers for the whole session.
            if (manager.IsServer)
            {
                messaging.RegisterNamedMessageHandler(StoreAllMessage, (sender, reader) =>
                    RunStore(sender, (StoreStarter)ScrapBankManager.BeginStoreAll));
                messaging.RegisterNamedMessageHandler(StoreAmountMessage, (sender, reader) =>
                {
                    // One long, as RequestStoreAmount wrote it; it is read before the lambda is
                    // built, so the captured amount is fixed.
                    reader.ReadValueSafe(out long amount);
                    RunStore(sender, (Action<ScrapBankManager.StoreResult> done, out string message) =>
                        ScrapBankManager.BeginStoreAmount(amount, done, out message));
                });
                messaging.RegisterNamedMessageHandler(StoreItemMessage, (sender, reader) =>
                {
                    // The NetworkObjectId sent by RequestStoreItem.
                    reader.ReadValueSafe(out ulong id);
                    RunStore(sender, (Action<ScrapBankManager.StoreResult> done, out string message) =>
                        ScrapBankManager.BeginStoreItem(id, done, out message));
                });
                messaging.RegisterNamedMessageHandler(StoreItemGroupMessage, (sender, reader) =>
                {
                    // The representative item's NetworkObjectId, from RequestStoreItemGroup.
                    reader.ReadValueSafe(out ulong id);
                    RunStore(sender, (Action<ScrapBankManager.StoreResult> done, out string message) =>
                        ScrapBankManager.BeginStoreItemGroup(id, done, out message));
                });
                messaging.RegisterNamedMessageHandler(SellMessage, OnSellRequest);
                messaging.RegisterNamedMessageHandler(SyncMessage, OnSyncRequest);
            }
            else
            {
                // A balance heard in an earlier game is not this host's, so the next BANK asks for it.
                BankState.ResetLocal();
                messaging.RegisterNamedMessageHandler(StoreResultMessage, OnStoreResult);
                messaging.RegisterNamedMessageHandler(SellResultMessage, (sender, reader) =>
                {
                    // Read in the order OnSellRequest writes its reply: success, then message.
                    reader.ReadValueSafe(out bool success);
                    reader.ReadValueSafe(out string message);
                    TerminalPatch.ShowHostResult(message, !success);
                });
                messaging.RegisterNamedMessageHandler(BalanceMessage, (sender, reader) =>
                {
                    reader.ReadValueSafe(out long balance);
                    // SetBalanceLocal leaves SavedBalance alone and sets Dirty, so a balance heard
                    // from the host counts as unsaved here.
                    BankState.SetBalanceLocal(balance);
                });
                messaging.RegisterNamedMessageHandler(WorldStateMessage, (sender, reader) =>
                {
                    // The order and types must match BroadcastWorldState: a long balance, then int
                    // credits, quota and profit.
                    reader.ReadValueSafe(out long balance);
                    reader.ReadValueSafe(out int credits);
                    reader.ReadValueSafe(out int quota);
                    reader.ReadValueSafe(out int profit);
                    ScrapBankManager.ApplyClientWorldState(balance, credits, quota, profit);
                });
            }
        }

        // ---- host to clients ----

        internal static void BroadcastBalance(long balance)
        {
            // A null client means every client; Send drops the message when this peer is not the
            // server.
            Send(BalanceMessage, null, writer => writer.WriteValueSafe(balance));
        }

        internal static void BroadcastWorldState(long balance, int credits, int quota, int profit)
        {
            Send(WorldStateMessage, null, writer =>
            {
                writer.WriteValueSafe(balance);
                writer.WriteValueSafe(credits);
                writer.WriteValueSafe(quota);
                writer.WriteValueSafe(profit);
            });
        }

        // ---- client to host ----

        internal static void RequestStoreAll()
        {
            // No payload: the host's StoreAll handler reads nothing.
            Send(StoreAllMessage, NetworkManager.ServerClientId, writer => { });
        }

        internal static void RequestStoreAmount(long amount)
        {
            Send(StoreAmountMessage, NetworkManager.ServerClientId, writer => writer.WriteValueSafe(amount));
        }

        internal static void RequestStoreItem(ulong networkObjectId)
        {
            Send(StoreItemMessage, NetworkManager.ServerClientId, writer => writer.WriteValueSafe(networkObjectId));
        }

        internal static void RequestStoreItemGroup(ulong representativeNetworkObjectId)
        {
            Send(StoreItemGroupMessage, NetworkManager.ServerClientId, writer => writer.WriteValueSafe(representativeNetworkObjectId));
        }

        /// <summary>
        /// mode 0 sells amount, 1 sells ALL, 2 sells QUOTA.
        /// </summary>
        internal static void RequestSell(int mode, long amount)
        {
            // The mode goes first, then the amount; the amount is sent for modes 1 and 2 as well,
            // where the host ignores it.
            Send(SellMessage, NetworkManager.ServerClientId, writer =>
            {
                writer.WriteValueSafe(mode);
                writer.WriteValueSafe(amount);
            });
        }

        internal static void RequestSync()
        {
            Send(SyncMessage, NetworkManager.ServerClientId, writer => { });
        }

        // ---- handlers ----

        /// <summary>
        /// A store that does not start is answered at once with its reason as a failed result.
        /// </summary>
        private static void RunStore(ulong sender, StoreStarter begin)
        {
            // When begin returns true, the only reply is the one the callback sends on completion;
            // it captures sender so the answer reaches the client that asked.
            if (!begin(result => SendStoreResult(sender, result), out string message))
            {
                // The reply carries zero items and zero value with the host's current balance: a
                // refused request while the host holds 500 is answered with false, 0, 0, 500 and
                // the reason.
                SendStoreResult(sender, new ScrapBankManager.StoreResult(false, 0, 0, BankState.Balance, message));
            }
        }

        private static void SendStoreResult(ulong client, ScrapBankManager.StoreResult result)
        {
            Send(StoreResultMessage, client, writer =>
            {
                // OnStoreResult reads these five back in the same order: bool, int, long, long,
                // string.
                writer.WriteValueSafe(result.Success);
                writer.WriteValueSafe(result.ItemCount);
                writer.WriteValueSafe(result.RawValue);
                writer.WriteValueSafe(result.NewBalance);
                writer.WriteValueSafe(result.Message);
            });
        }

        private static void OnStoreResult(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out bool success);
            reader.ReadValueSafe(out int itemCount);
            reader.ReadValueSafe(out long rawValue);
            reader.ReadValueSafe(out long newBalance);
            reader.ReadValueSafe(out string message);
            // The message is shown first, flagged when the store failed, and then the figures are
            // passed on.
            TerminalPatch.ShowHostResult(message, !success);
            TerminalPatch.OnNetworkStoreResult(success, itemCount, rawValue, newBalance, message);
        }

        private static void OnSellRequest(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int mode);
            reader.ReadValueSafe(out long amount);
            // Every mode other than 1 or 2 sells the raw amount: mode 0 with 300 calls
            // SellRaw(300), and so would an unknown mode such as 7.
            ScrapBankManager.SellResult result =
                mode == 1 ? ScrapBankManager.SellAll() :
                mode == 2 ? ScrapBankManager.SellQuota() :
                ScrapBankManager.SellRaw(amount);
            Send(SellResultMessage, sender, writer =>
            {
                writer.WriteValueSafe(result.Success);
                writer.WriteValueSafe(result.Message);
            });
        }

        private static void OnSyncRequest(ulong sender, FastBufferReader reader)
        {
            // A client can ask before the host has loaded; the load is attempted and its outcome
            // ignored, so the reply is BankState.Balance as it stands afterwards.
            if (!BankState.Loaded)
            {
                SaveStore.TryLoadBalance(out _, out _);
            }

            Send(BalanceMessage, sender, writer => writer.WriteValueSafe(BankState.Balance));
        }

        /// <summary>
        /// Sends to one client, or with no client to every client; only the host broadcasts.
        /// </summary>
        private static void Send(string name, ulong? client, Action<FastBufferWriter> write)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // A broadcast attempted on a client is dropped without a log line, as is every send
            // while no network session exists.
            if (manager == null || manager.CustomMessagingManager == null || (client == null && !manager.IsServer))
            {
                return;
            }

            try
            {
                // The buffer starts at 256 bytes and may grow to 65536; a payload larger than that
                // makes write throw, and the exception is caught and logged below.
                using (FastBufferWriter writer = new FastBufferWriter(256, Allocator.Temp, 65536))
                {
                    write(writer);
                    if (client.HasValue)
                    {
                        manager.CustomMessagingManager.SendNamedMessage(name, client.Value, writer, NetworkDelivery.ReliableSequenced);
                    }
                    else
                    {
                        manager.CustomMessagingManager.SendNamedMessageToAll(name, writer, NetworkDelivery.ReliableSequenced);
                    }
                }
            }
            catch (Exception ex)
            {
                // Send failures are logged with their innermost cause and never reach the caller;
                // nothing is retried.
                Plugin.Log.LogWarning("Could not send " + name + ": " + ex.GetBaseException().Message);
            }
        }
    }

    /// <summary>
    /// Registers the message handlers on the host and on every client as the round starts.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class NetworkBridgeSessionPatch
    {
        /// <summary>
        /// A postfix on the same StartOfRound.Start that GameEventPatches prefixes, so registration
        /// happens after that prefix and the game's own Start have run.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix()
        {
            NetworkBridge.EnsureRegistered();
        }
    }
}
