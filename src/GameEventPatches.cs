/*
 * Ties the bank to the game's lifecycle with Harmony: each hook only forwards to ScrapBankManager
 * or SaveStore, with prefixes running before the game's method and postfixes after it. The three
 * save prefixes return a bool, and Harmony skips the game's own method when a prefix returns
 * false, so the manager can veto each save step separately. Disconnect is bracketed by a prefix
 * and a postfix, so the manager sees both its start and its end.
 */
using HarmonyLib;

namespace ELNEVEX.ScrapBank
{
    /// <summary>
    /// Joins ScrapBankManager's game-event entry points and SaveStore.ResetSaveData to the game's
    /// own load, save, disconnect, lever, departure and reset methods.
    /// </summary>
    [HarmonyPatch]
    internal static class GameEventPatches
    {
        // The host's round reads its save in Start, so a pending snapshot is put back first.
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPrefix]
        private static void BeforeRoundStart()
        {
            // On a client this prefix does nothing, and Start runs as normal.
            if (ScrapBankManager.IsServer)
            {
                ScrapBankManager.RestorePendingRollbackBeforeVanillaLoad();
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "LoadShipGrabbableItems")]
        [HarmonyPostfix]
        private static void AfterShipLoaded()
        {
            // As a postfix, this runs only after LoadShipGrabbableItems has returned; Harmony
            // skips it if that method throws.
            ScrapBankManager.LoadHostBalanceAndRecover();
        }

        [HarmonyPatch(typeof(GameNetworkManager), "SaveGame")]
        [HarmonyPrefix]
        private static bool BeforeSaveGame()
        {
            // The string tells the manager which of the three save methods is asking.
            return ScrapBankManager.AllowDisconnectTimeVanillaSave("SaveGame");
        }

        [HarmonyPatch(typeof(GameNetworkManager), "SaveGame")]
        [HarmonyPostfix]
        private static void AfterSaveGame()
        {
            // Harmony still runs this postfix when BeforeSaveGame returned false and SaveGame
            // itself was skipped.
            ScrapBankManager.OnVanillaSaveGameCompleted();
        }

        [HarmonyPatch(typeof(GameNetworkManager), "SaveGameValues")]
        [HarmonyPrefix]
        private static bool BeforeSaveGameValues()
        {
            return ScrapBankManager.AllowDisconnectTimeVanillaSave("SaveGameValues");
        }

        [HarmonyPatch(typeof(GameNetworkManager), "SaveItemsInShip")]
        [HarmonyPrefix]
        private static bool BeforeSaveItemsInShip()
        {
            return ScrapBankManager.AllowDisconnectTimeVanillaSave("SaveItemsInShip");
        }

        [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
        [HarmonyPrefix]
        private static void BeforeDisconnect()
        {
            // From here until AfterDisconnect, the manager knows a disconnect is under way,
            // including during any save made by the game's Disconnect body.
            ScrapBankManager.OnDisconnectStarted();
        }

        [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
        [HarmonyPostfix]
        private static void AfterDisconnect()
        {
            ScrapBankManager.OnDisconnectFinished();
        }

        // The snapshot is deleted with the bank's side files, so no session stays pending on it.
        [HarmonyPatch(typeof(GameNetworkManager), "ResetSavedGameValues")]
        [HarmonyPostfix]
        private static void AfterResetSavedGameValues()
        {
            SaveStore.ResetSaveData();
            // This runs after the game has cleared its own saved values and after the side files
            // are gone.
            ScrapBankManager.ResetCheckpointTracking();
        }

        [HarmonyPatch(typeof(StartOfRound), "StartGame")]
        [HarmonyPostfix]
        private static void AfterShipLever()
        {
            ScrapBankManager.OnShipLeverStarted();
        }

        [HarmonyPatch(typeof(StartOfRound), "ShipHasLeft")]
        [HarmonyPostfix]
        private static void AfterShipHasLeft()
        {
            ScrapBankManager.OnShipHasLeft();
        }
    }
}
