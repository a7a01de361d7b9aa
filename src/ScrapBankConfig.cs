/*
 * Declares the mod's settings and binds them to the BepInEx config file under the Safety, Storage
 * and Terminal sections. The static entries stay null until Bind runs, so Bind has to run before
 * any entry is read, and Plugin.Awake calls it first.
 */
using BepInEx.Configuration;

namespace ELNEVEX.ScrapBank
{
    internal static class ScrapBankConfig
    {
        internal static ConfigEntry<bool> BackupBeforeStore;
        internal static ConfigEntry<bool> IncludeZeroValueScrap;
        internal static ConfigEntry<bool> AllowHeldScrap;
        internal static ConfigEntry<int> DespawnBatchSize;
        internal static ConfigEntry<string> ExcludedItemNames;
        internal static ConfigEntry<string> ScrapAllBlacklist;
        internal static ConfigEntry<bool> EnableSellAlias;

        internal static void Bind(ConfigFile config)
        {
            // BepInEx's Bind returns the value already in the file when one exists, and otherwise
            // creates the entry with the given default.
            BackupBeforeStore = config.Bind(
                "Safety",
                "BackupBeforeStore",
                true,
                "Create an ES3 backup of the current Lethal Company save before SCRAPSTORE.");

            IncludeZeroValueScrap = config.Bind(
                "Storage",
                "IncludeZeroValueScrap",
                false,
                "If true, zero-value scrap is removed too. It adds no Scrap Money.");

            AllowHeldScrap = config.Bind(
                "Storage",
                "AllowHeldScrap",
                false,
                "Unsafe. If false, scrap held or pocketed by a player is never stored.");

            // This is read as a count per frame; StoreRoutine clamps it to 1..200.
            DespawnBatchSize = config.Bind(
                "Storage",
                "DespawnBatchSize",
                40,
                "How many scrap NetworkObjects the host despawns per frame. Lower values reduce one-frame spikes for very large piles.");

            ExcludedItemNames = config.Bind(
                "Storage",
                "ExcludedItemNames",
                string.Empty,
                "Comma-separated item names to never store by any ScrapBank command. Matches Item.itemName or prefab object name, case-insensitive.");

            ScrapAllBlacklist = config.Bind(
                "Storage",
                "ScrapAllBlacklist",
                "Key, Gift, Kitchen knife, Shotgun, Whoopie cushion",
                "Comma-separated item names skipped only by SCRAP ALL. Blacklisted items stay in the ship, remain visible in SCRAP LIST, and can still be stored manually. Host value is authoritative in multiplayer. Matches Item.itemName or prefab object name, case-insensitive.");

            // A blank blacklist, or one equal to the three-item list below (ignoring case and
            // outer spaces), is replaced by the current default and written to disk at once. Any
            // other user value is left untouched.
            if (string.IsNullOrWhiteSpace(ScrapAllBlacklist.Value)
                || string.Equals(ScrapAllBlacklist.Value.Trim(), "Apparatus, Bee hive, Fancy lamp", System.StringComparison.OrdinalIgnoreCase))
            {
                ScrapAllBlacklist.Value = "Key, Gift, Kitchen knife, Shotgun, Whoopie cushion";
                config.Save();
            }

            EnableSellAlias = config.Bind(
                "Terminal",
                "EnableSellAlias",
                false,
                "If true, SELL 2000 / SELL QUOTA / SELL ALL are handled by ScrapBank. Leave false if another sell-command mod is installed.");
        }
    }
}
