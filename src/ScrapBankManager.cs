/*
 * Runs a host-side scrap bank for the ship. Eligible scrap in the ship room is despawned and its
 * value added to a stored balance, which can later be sold at the Company for credits that also
 * count toward the quota. Store requests pick objects from a sorted snapshot (all items, an
 * amount, one item or one name group) and despawn them in a coroutine spread over frames. Sales
 * apply at once and broadcast balance, credits and quota to clients through NetworkBridge. Before
 * the first change of a session a vanilla rollback snapshot is taken, and the change stays pending
 * until a vanilla SaveGame commits it. After a host load, SaveStore journals are replayed to
 * finish or cancel interrupted store and sale transactions, and shared static flags allow only one
 * transaction at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ELNEVEX.ScrapBank;

/// <summary>
/// Static state here lives for the whole process, so flags set in one session persist until a
/// reset, a restore or a disconnect path clears them.
/// </summary>
internal static class ScrapBankManager
{
    /// <summary>
    /// Outcome of a store, handed to the completion callback. RawValue is the summed scrap value of
    /// the despawned items. NewBalance is the balance after adding it, or the unchanged balance on
    /// failure.
    /// </summary>
    internal readonly struct StoreResult
    {
        internal readonly bool Success;
        internal readonly int ItemCount;
        internal readonly long RawValue;
        internal readonly long NewBalance;
        internal readonly string Message;

        internal StoreResult(bool success, int count, long value, long balance, string message)
        {
            Success = success;
            ItemCount = count;
            RawValue = value;
            NewBalance = balance;
            Message = message;
        }
    }

    /// <summary>
    /// Outcome of a sale. RawUsed is the bank balance consumed, and CreditsReceived is that amount
    /// times the Company rate, truncated to whole credits. RatePercent is the rate rounded to a
    /// whole percent, so 0.8 gives 80.
    /// </summary>
    internal readonly struct SellResult
    {
        internal readonly bool Success;
        internal readonly long RawUsed;
        internal readonly int CreditsReceived;
        internal readonly long NewBalance;
        internal readonly int RatePercent;
        internal readonly string Message;

        internal SellResult(bool success, long raw, int credits, long balance, int rate, string message)
        {
            Success = success;
            RawUsed = raw;
            CreditsReceived = credits;
            NewBalance = balance;
            RatePercent = rate;
            Message = message;
        }
    }

    /// <summary>
    /// One selectable item inside a named group. It is identified by its network object id so a
    /// later store call can find it again in a fresh snapshot, and Value is already clamped at
    /// zero.
    /// </summary>
    internal readonly struct ScrapItemChoice
    {
        internal readonly ulong NetworkObjectId;
        internal readonly int Value;

        internal ScrapItemChoice(ulong networkObjectId, int value)
        {
            NetworkObjectId = networkObjectId;
            Value = value;
        }
    }

    /// <summary>
    /// Items sharing one display name, with value totals computed once at construction. Negative
    /// scrap values count as 0, and an empty list gives 0 for min and max instead of letting Min or
    /// Max throw.
    /// </summary>
    private sealed class ScrapDisplayGroup
    {
        internal readonly string Name;
        internal readonly List<GrabbableObject> Items;
        internal readonly long TotalValue;
        internal readonly int MinValue;
        internal readonly int MaxValue;

        internal ScrapDisplayGroup(string name, List<GrabbableObject> items)
        {
            Name = name;
            Items = items;
            TotalValue = items.Sum(g => (long)Math.Max(0, g.scrapValue));
            MinValue = items.Count == 0 ? 0 : items.Min(g => Math.Max(0, g.scrapValue));
            MaxValue = items.Count == 0 ? 0 : items.Max(g => Math.Max(0, g.scrapValue));
        }
    }

    /// <summary>
    /// Sticky flag: once set by MarkCompanyTripStarted or IsAtCompany, it stays true until
    /// ResetCompanySaleWindow runs or a non-Company level clears it.
    /// </summary>
    private static bool _companySaleWindow;
    /// <summary>
    /// _storeRunning spans the whole store coroutine, while _sellRunning is only set during the
    /// synchronous body of SellRaw. Both feed IsBusy and the one-transaction-at-a-time checks.
    /// </summary>
    private static bool _storeRunning;
    private static bool _sellRunning;
    /// <summary>
    /// True from the moment a rollback snapshot is created until a vanilla SaveGame commits the
    /// bank, the snapshot is restored, or checkpoint tracking is reset. While it is true, no new
    /// snapshot is taken.
    /// </summary>
    private static bool _pendingTransactionSession;
    /// <summary>
    /// Set from the start of a disconnect until the reset after it. Together with a pending session
    /// it blocks vanilla saves and suppresses the commit.
    /// </summary>
    private static bool _disconnecting;

    /// <summary>
    /// Number of name groups shown on each SCRAP LIST page.
    /// </summary>
    internal const int ShipListPageSize = 10;

    internal static bool IsServer =>
        NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

    internal static bool IsBusy => _storeRunning || _sellRunning;

    /// <summary>
    /// Starts the coroutine on the first usable host among GameNetworkManager, StartOfRound and the
    /// plugin, in that order. Null or inactive hosts are skipped, and a host whose StartCoroutine
    /// throws is logged before the next one is tried. False means nothing started, so callers that
    /// raised a busy flag must lower it again.
    /// </summary>
    private static bool TryStartRoutine(IEnumerator routine, string purpose)
    {
        if (routine == null)
        {
            Plugin.Log.LogError($"Could not start ScrapBank coroutine ({purpose}): routine was null.");
            return false;
        }

        MonoBehaviour[] hosts =
        {
            GameNetworkManager.Instance,
            StartOfRound.Instance,
            Plugin.Instance
        };

        foreach (MonoBehaviour host in hosts)
        {
            if (host == null)
                continue;

            try
            {
                if (!host.isActiveAndEnabled || !host.gameObject.activeInHierarchy)
                    continue;

                host.StartCoroutine(routine);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Coroutine host {host.GetType().Name} failed for {purpose}: {ex.GetBaseException().Message}");
            }
        }

        Plugin.Log.LogError($"Could not start ScrapBank coroutine ({purpose}): no active coroutine host was available.");
        return false;
    }

    // ============================================================
    // STORE / 보관
    // ============================================================

    internal static bool BeginStoreAll(Action<StoreResult> completed, out string immediateMessage)
    {
        List<GrabbableObject> allShip = GetDisplayScrapSnapshot();
        // Blacklisted items are excluded only from SCRAP ALL; single-item, group and amount stores
        // use the full snapshot.
        List<GrabbableObject> targets = allShip.Where(g => !IsScrapAllBlacklisted(g)).ToList();
        int blacklistedCount = allShip.Count - targets.Count;

        if (blacklistedCount > 0)
        {
            string blacklistedNames = string.Join(
                ", ",
                allShip.Where(IsScrapAllBlacklisted).Select(GetStableName).Distinct(StringComparer.OrdinalIgnoreCase));
            Plugin.Log.LogInfo($"[SCRAP ALL] Blacklist skipped {blacklistedCount} item(s): {blacklistedNames}");
        }

        // When nothing was blacklisted and the ship is simply empty, control falls through so that
        // BeginStoreTargets reports the generic no-eligible-scrap message.
        if (targets.Count == 0 && blacklistedCount > 0)
        {
            immediateMessage =
                $"SCRAP ALL found no items to convert.\nBlacklisted items left in ship: {blacklistedCount}";
            return false;
        }

        return BeginStoreTargets(targets, completed, out immediateMessage, "ALL");
    }

    /// <summary>
    /// Picks the subset whose value comes closest to the requested amount without going over it,
    /// then stores that subset. A request at or above the total value stores everything with a
    /// positive value.
    /// </summary>
    internal static bool BeginStoreAmount(long requestedRaw, Action<StoreResult> completed, out string immediateMessage)
    {
        immediateMessage = string.Empty;
        if (requestedRaw <= 0)
        {
            immediateMessage = "Store amount must be greater than 0.";
            return false;
        }

        List<GrabbableObject> available = GetDisplayScrapSnapshot();
        if (available.Count == 0)
        {
            immediateMessage = "No eligible scrap found inside the ship.";
            return false;
        }

        List<GrabbableObject> targets = SelectTargetsForAmount(available, requestedRaw, out long selectedRaw);
        if (targets.Count == 0 || selectedRaw <= 0)
        {
            immediateMessage =
                $"No scrap combination at or below ${requestedRaw:N0}.\nUse: SHIP SCRAP LIST";
            return false;
        }

        // The label carries the amount actually selected, which can be below the request: asking
        // for $100 with items worth $30 and $80 selects $80.
        return BeginStoreTargets(targets, completed, out immediateMessage, $"${selectedRaw:N0}");
    }

    internal static bool BeginStoreItem(ulong networkObjectId, Action<StoreResult> completed, out string immediateMessage)
    {
        immediateMessage = string.Empty;
        // The id is looked up in a fresh snapshot, so an item picked from an earlier list fails
        // cleanly if it has since left the ship, been despawned or become ineligible.
        GrabbableObject? target = GetDisplayScrapSnapshot()
            .FirstOrDefault(g => g.NetworkObject != null && g.NetworkObject.NetworkObjectId == networkObjectId);

        if (target == null)
        {
            immediateMessage = "That scrap item is no longer available.\nUse: SHIP SCRAP LIST";
            return false;
        }

        return BeginStoreTargets(new List<GrabbableObject>(1) { target }, completed, out immediateMessage, GetStableName(target));
    }

    /// <summary>
    /// Stores every current item whose stable name matches the representative's name, ignoring
    /// case. The group is rebuilt from a fresh snapshot, so its count can differ from the one shown
    /// when it was picked.
    /// </summary>
    internal static bool BeginStoreItemGroup(ulong representativeNetworkObjectId, Action<StoreResult> completed, out string immediateMessage)
    {
        immediateMessage = string.Empty;
        List<GrabbableObject> display = GetDisplayScrapSnapshot();
        GrabbableObject? representative = display.FirstOrDefault(g =>
            g.NetworkObject != null && g.NetworkObject.NetworkObjectId == representativeNetworkObjectId);

        if (representative == null)
        {
            immediateMessage = "That scrap group is no longer available.\nUse: SCRAP LIST";
            return false;
        }

        string groupName = GetStableName(representative);
        List<GrabbableObject> targets = display
            .Where(g => string.Equals(GetStableName(g), groupName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (targets.Count == 0)
        {
            immediateMessage = "That scrap group is no longer available.\nUse: SCRAP LIST";
            return false;
        }

        return BeginStoreTargets(targets, completed, out immediateMessage, $"{groupName} x{targets.Count}");
    }

    /// <summary>
    /// Shared gate for all store requests. It checks, in this order and before any state changes:
    /// host only, no running transaction, no pending recovery, and readable save data.
    /// </summary>
    private static bool BeginStoreTargets(List<GrabbableObject> targets, Action<StoreResult> completed, out string immediateMessage, string label)
    {
        immediateMessage = string.Empty;
        if (!IsServer)
        {
            immediateMessage = "Only the host/server can store scrap.";
            return false;
        }

        if (_storeRunning || _sellRunning)
        {
            immediateMessage = "ScrapBank is already processing another transaction.";
            return false;
        }

        if (BankState.RecoveryRequired)
        {
            immediateMessage = "ScrapBank recovery is required. Rejoin/restart this save before making another transaction.";
            return false;
        }

        if (!EnsureSaveReady(out string saveError))
        {
            immediateMessage = "ScrapBank save data is unavailable: " + saveError;
            return false;
        }

        // Targets are filtered again so that each object counts once and only objects still
        // eligible at this moment reach the routine.
        targets = targets.Where(IsEligibleShipScrap).Distinct().ToList();
        if (targets.Count == 0)
        {
            immediateMessage = "No eligible scrap found inside the ship.";
            return false;
        }

        // Captured before EnsureRollbackBaseline sets the session flag, so it is true only when
        // this store opens the pending session. StoreRoutine uses it to close that session again
        // if nothing was removed.
        bool openedPendingSession = !_pendingTransactionSession;
        if (!EnsureRollbackBaseline(out string rollbackError))
        {
            immediateMessage = "Could not prepare a rollback checkpoint: " + rollbackError;
            return false;
        }

        // The value shown is computed before despawning and can differ from the final total if
        // items drop out during the routine.
        long totalValue = targets.Sum(g => (long)Math.Max(0, g.scrapValue));
        // The flag is raised before the coroutine starts, so a second request in the same frame is
        // refused. It is lowered here on failure, and by StoreRoutine on each of its exits.
        _storeRunning = true;

        if (!TryStartRoutine(StoreRoutine(targets, completed, openedPendingSession), "store transaction"))
        {
            _storeRunning = false;
            immediateMessage = "Could not start the ScrapBank store routine.";
            return false;
        }

        // This is only an acknowledgement; the final result arrives through the completed callback
        // once StoreRoutine finishes.
        immediateMessage =
            $"STORE STARTED\n" +
            $"Items: {targets.Count}\n" +
            $"Value: ${totalValue:N0}\n" +
            $"Please wait...";
        return true;
    }

    /// <summary>
    /// Renders one page of name groups, cheapest total first. With 23 groups, maxPage = (23 + 9) /
    /// 10 = 3, so a request for page 5 is clamped to 3 and groups 20 to 22 are printed, numbered 1
    /// to 3.
    /// </summary>
    internal static string BuildShipScrapList(int page)
    {
        List<ScrapDisplayGroup> groups = GetDisplayScrapGroups();
        if (groups.Count == 0)
            return "=== SHIP SCRAP ===\nNo eligible scrap in ship.";

        int totalItems = groups.Sum(g => g.Items.Count);
        int maxPage = Math.Max(1, (groups.Count + ShipListPageSize - 1) / ShipListPageSize);
        page = Mathf.Clamp(page, 1, maxPage);
        int start = (page - 1) * ShipListPageSize;
        int end = Math.Min(start + ShipListPageSize, groups.Count);
        long totalValue = groups.Sum(g => g.TotalValue);

        List<string> lines = new()
        {
            $"=== SHIP SCRAP {page}/{maxPage} ===",
            $"Items: {totalItems}   Types: {groups.Count}   Value: ${totalValue:N0}",
            string.Empty
        };

        for (int i = start; i < end; i++)
        {
            // Positions restart at 1 on every page, whereas TryGetDisplayedGroup takes an index
            // into the whole sorted list, so a page position needs (page - 1) * 10 added.
            int position = i - start + 1;
            ScrapDisplayGroup group = groups[i];
            string qtyText = group.Items.Count > 1 ? $" x{group.Items.Count}" : string.Empty;
            // The quantity suffix is appended before shortening, so a long name can lose its xN
            // suffix to the 22-character cut.
            string displayName = ShortName(group.Name + qtyText, 22);
            string valueText = $"${group.TotalValue:N0}";
            lines.Add($"{position,2}. {displayName,-22} {valueText}");
        }

        lines.Add(string.Empty);
        lines.Add("Type item number + ENTER");
        lines.Add("번호 입력 후 ENTER");
        if (maxPage > 1)
            lines.Add("Page: SCRAP LIST <page>");

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Lists the individual items of the group named by the representative, cheapest first with
    /// network id breaking ties, so each can be stored on its own. Returns false when the
    /// representative is gone or no spawned item remains.
    /// </summary>
    internal static bool TryGetDisplayedGroupItems(ulong representativeNetworkObjectId, out string groupName, out List<ScrapItemChoice> choices)
    {
        groupName = string.Empty;
        choices = new List<ScrapItemChoice>();
        List<GrabbableObject> display = GetDisplayScrapSnapshot();
        GrabbableObject? representative = display.FirstOrDefault(g => g.NetworkObject != null
                                                                    && g.NetworkObject.IsSpawned
                                                                    && g.NetworkObject.NetworkObjectId == representativeNetworkObjectId);
        if (representative == null)
            return false;

        groupName = GetStableName(representative);
        // Copied into a local because an out parameter cannot be captured by the lambda below.
        string stableGroupName = groupName;
        foreach (GrabbableObject g in display
                     .Where(g => string.Equals(GetStableName(g), stableGroupName, StringComparison.OrdinalIgnoreCase))
                     .OrderBy(g => Math.Max(0, g.scrapValue))
                     .ThenBy(g => g.NetworkObject != null ? g.NetworkObject.NetworkObjectId : ulong.MaxValue))
        {
            NetworkObject? networkObject = g.NetworkObject;
            if (networkObject == null || !networkObject.IsSpawned)
                continue;
            choices.Add(new ScrapItemChoice(networkObject.NetworkObjectId, Math.Max(0, g.scrapValue)));
        }

        return choices.Count > 0;
    }

    /// <summary>
    /// Uses the same page arithmetic as BuildShipScrapList on a fresh group count, so a page number
    /// can be validated before rendering.
    /// </summary>
    internal static int ClampShipScrapListPage(int page)
    {
        int count = GetDisplayScrapGroups().Count;
        int maxPage = Math.Max(1, (count + ShipListPageSize - 1) / ShipListPageSize);
        return Mathf.Clamp(page, 1, maxPage);
    }

    /// <summary>
    /// Resolves a 1-based index into the full sorted group list and returns the group's first item
    /// as the representative id for later store calls.
    /// </summary>
    internal static bool TryGetDisplayedGroup(int oneBasedIndex, out ulong representativeNetworkObjectId, out string groupName, out int itemCount, out long totalValue, out string valueSummary)
    {
        representativeNetworkObjectId = 0;
        groupName = string.Empty;
        itemCount = 0;
        totalValue = 0;
        valueSummary = string.Empty;

        List<ScrapDisplayGroup> groups = GetDisplayScrapGroups();
        int index = oneBasedIndex - 1;
        if (index < 0 || index >= groups.Count)
            return false;

        ScrapDisplayGroup group = groups[index];
        // Group items keep the snapshot order, so Items[0] is the cheapest item in the group, with
        // the lowest id on ties.
        GrabbableObject representative = group.Items[0];
        if (representative.NetworkObject == null || !representative.NetworkObject.IsSpawned)
            return false;

        representativeNetworkObjectId = representative.NetworkObject.NetworkObjectId;
        groupName = group.Name;
        itemCount = group.Items.Count;
        totalValue = group.TotalValue;
        // Example summaries: one item of $40 gives $40; three items at $20 give $20 each / $60
        // total; $20, $35 and $50 give $20 + $35 + $50 = $105; more than six mixed values give a
        // min~max range with the total.
        if (group.Items.Count == 1)
        {
            valueSummary = $"${Math.Max(0, representative.scrapValue):N0}";
        }
        else if (group.MinValue == group.MaxValue)
        {
            valueSummary = $"${group.MinValue:N0} each / ${group.TotalValue:N0} total";
        }
        else if (group.Items.Count <= 6)
        {
            valueSummary = string.Join(" + ", group.Items.Select(g => $"${Math.Max(0, g.scrapValue):N0}")) +
                           $" = ${group.TotalValue:N0}";
        }
        else
        {
            valueSummary = $"${group.MinValue:N0}~${group.MaxValue:N0} each / ${group.TotalValue:N0} total";
        }

        return true;
    }

    /// <summary>
    /// Groups by stable name, ignoring case. GroupBy keeps snapshot order inside each group, and
    /// sorting by total, then minimum, then name keeps the numbering identical between calls while
    /// the ship contents stay the same.
    /// </summary>
    private static List<ScrapDisplayGroup> GetDisplayScrapGroups()
    {
        return GetDisplayScrapSnapshot()
            .GroupBy(g => GetStableName(g), StringComparer.OrdinalIgnoreCase)
            .Select(group => new ScrapDisplayGroup(group.Key, group.ToList()))
            .OrderBy(group => group.TotalValue)
            .ThenBy(group => group.MinValue)
            .ThenBy(group => group.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // Sort ties by vanilla NetworkObjectId so two clients/devices build the
    // same numbered list even when FindObjectsOfType order differs.
    private static List<GrabbableObject> GetDisplayScrapSnapshot()
    {
        return UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
            .Where(IsEligibleShipScrap)
            .OrderBy(g => GetStableName(g), StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => Math.Max(0, g.scrapValue))
            .ThenBy(g => g.NetworkObject != null ? g.NetworkObject.NetworkObjectId : ulong.MaxValue)
            .ToList();
    }

    /// <summary>
    /// Chooses the items whose summed value is the largest total not above requestedRaw. Zero-value
    /// items are dropped first, and if the request covers everything, all remaining items are
    /// returned.
    /// </summary>
    private static List<GrabbableObject> SelectTargetsForAmount(List<GrabbableObject> available, long requestedRaw, out long selectedRaw)
    {
        selectedRaw = 0;

        List<GrabbableObject> values = available.Where(g => g != null && g.scrapValue > 0).ToList();
        long allRaw = values.Sum(g => (long)g.scrapValue);
        if (requestedRaw >= allRaw)
        {
            selectedRaw = allRaw;
            return values;
        }

        // Exact subset-sum search over reachable totals, limited to requests up to 50,000 and at
        // most 2,500 items to bound the arrays and the loop work. Outside those limits the greedy
        // pass below is used.
        if (requestedRaw <= 50000 && values.Count <= 2500)
        {
            int cap = (int)requestedRaw;
            bool[] reachable = new bool[cap + 1];
            // For each reachable total, previousSum and selectedIndex record the total it came
            // from and the item that first reached it, so a single chain can be walked back.
            int[] previousSum = Enumerable.Repeat(-1, cap + 1).ToArray();
            int[] selectedIndex = Enumerable.Repeat(-1, cap + 1).ToArray();
            reachable[0] = true;

            for (int i = 0; i < values.Count; i++)
            {
                int value = values[i].scrapValue;
                if (value <= 0 || value > cap)
                    continue;

                // Totals are scanned downward, so the reachable[sum - value] read was set by an
                // earlier item, never by this one. Each item is therefore used at most once, and
                // the backtracked chain never repeats an item.
                for (int sum = cap; sum >= value; sum--)
                {
                    if (!reachable[sum] && reachable[sum - value])
                    {
                        reachable[sum] = true;
                        previousSum[sum] = sum - value;
                        selectedIndex[sum] = i;
                    }
                }

                // Example with values 30, 50 and 70 and a request of 100: after 30 and 50 the
                // totals 30, 50 and 80 are reachable, then 70 reaches 100 from 30 and the loop
                // stops early.
                if (reachable[cap])
                    break;
            }

            // Walks down to the best reachable total. If only 0 is reachable because every item
            // exceeds the cap, the greedy pass runs instead.
            int bestSum = cap;
            while (bestSum > 0 && !reachable[bestSum])
                bestSum--;

            if (bestSum > 0)
            {
                List<GrabbableObject> exact = new();
                int cursor = bestSum;
                // Backtracking 100 in the example: selectedIndex[100] is the 70 item with previous
                // total 30, then comes the 30 item with previous total 0, which ends the walk.
                while (cursor > 0 && selectedIndex[cursor] >= 0)
                {
                    int idx = selectedIndex[cursor];
                    exact.Add(values[idx]);
                    cursor = previousSum[cursor];
                }

                selectedRaw = bestSum;
                return exact;
            }
        }

        // Greedy fallback that takes the largest items that still fit. With a request of 60,000
        // and values 40,000, 30,000 and 25,000, only 40,000 fits, leaving 20,000 that neither
        // other item fits.
        long remaining = requestedRaw;
        List<GrabbableObject> targets = new();
        foreach (GrabbableObject g in values.OrderByDescending(g => g.scrapValue))
        {
            int value = g.scrapValue;
            if (value > 0 && value <= remaining)
            {
                targets.Add(g);
                selectedRaw += value;
                remaining -= value;
                if (remaining == 0)
                    break;
            }
        }

        return targets;
    }

    /// <summary>
    /// Cuts to max - 2 characters plus two dots, so a 30-character name at max 22 becomes 20
    /// characters and '..'. A null or empty value gives Unknown.
    /// </summary>
    private static string ShortName(string value, int max)
    {
        if (string.IsNullOrEmpty(value))
            return "Unknown";
        return value.Length <= max ? value : value.Substring(0, Math.Max(1, max - 2)) + "..";
    }

    /// <summary>
    /// Despawns the snapshot one batch per frame, then adds the value of the items actually
    /// despawned to the balance and broadcasts it. The balance is read once at the start, and sales
    /// are refused while _storeRunning is set.
    /// </summary>
    private static IEnumerator StoreRoutine(List<GrabbableObject> snapshot, Action<StoreResult> completed, bool openedPendingSession)
    {
        long oldBalance = BankState.Balance;
        // The backup call happens before any item is removed.
        SaveStore.BackupIfEnabled();

        int removed = 0;
        long removedValue = 0;
        // The configured batch size is clamped to 1..200. With a batch of 25 and 60 items, the
        // routine yields after the 25th and 50th processed item and finishes in the third frame.
        int batch = Mathf.Clamp(ScrapBankConfig.DespawnBatchSize.Value, 1, 200);
        int processedThisFrame = 0;
        long newBalance;

        foreach (GrabbableObject g in snapshot)
        {
            // Each item is checked again because earlier frames of this routine may have let it be
            // picked up, moved out or despawned.
            if (g == null || !IsEligibleShipScrap(g))
                continue;

            // The value is read before despawning and counted only after Despawn returns without
            // throwing.
            int value = Math.Max(0, g.scrapValue);

            try
            {
                NetworkObject? networkObject = g.NetworkObject;
                if (networkObject == null || !networkObject.IsSpawned)
                {
                    Plugin.Log.LogWarning("Skipped non-spawned scrap during STORE: " + GetStableName(g));
                    continue;
                }

                networkObject.Despawn(true);
                removed++;
                // The sum uses checked arithmetic, so a wrap-around cannot silently produce a
                // smaller total.
                removedValue = checked(removedValue + value);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not despawn scrap '" + GetStableName(g) + "': " + ex.Message);
            }

            // Items that threw during despawn count toward the batch. Ineligible and unspawned
            // ones do not, because their continue statements skip this line.
            processedThisFrame++;
            if (processedThisFrame >= batch)
            {
                processedThisFrame = 0;
                yield return null;
            }
        }

        // With nothing removed, the bank is untouched. The pending session opened by this call is
        // closed, and its rollback files removed, only if no other unsaved change is marked dirty.
        if (removed == 0)
        {
            _storeRunning = false;
            if (openedPendingSession && !BankState.Dirty)
            {
                _pendingTransactionSession = false;
                SaveStore.ClearVanillaRollbackFiles();
            }
            completed(new StoreResult(false, 0, 0, oldBalance, "STORE removed no items. Scrap Money was not changed."));
            yield break;
        }

        try
        {
            // Example: a balance of $1,000 plus $245 removed gives $1,245. On overflow the items
            // stay despawned and the balance is left unchanged.
            newBalance = checked(oldBalance + removedValue);
        }
        catch (OverflowException)
        {
            _storeRunning = false;
            completed(new StoreResult(false, removed, removedValue, oldBalance, "STORE value overflow. Force-close/rejoin before the next vanilla save to roll this session back."));
            // Setting RecoveryRequired makes BeginStoreTargets and SellRaw refuse further
            // transactions. The pending session is left open rather than closed.
            BankState.RecoveryRequired = true;
            Plugin.Log.LogError("STORE overflow after despawning scrap. Force-close/rejoin to roll back the pending session before continuing.");
            yield break;
        }

        // The new balance exists only in memory and on clients until OnVanillaSaveGameCompleted
        // commits it.
        BankState.SetBalanceLocal(newBalance);
        NetworkBridge.BroadcastBalance(newBalance);

        _storeRunning = false;
        completed(new StoreResult(
            true,
            removed,
            removedValue,
            newBalance,
            $"STORE COMPLETE\nItems: {removed}\nAdded: ${removedValue:N0}\nBalance: ${newBalance:N0}\nPending vanilla save."));
    }

    // ============================================================
    // SELL / 판매
    // ============================================================

    internal static SellResult SellRaw(long requestedRaw)
    {
        if (!IsServer)
            return FailSell("Only the host/server can sell Scrap Money.");

        if (_storeRunning || _sellRunning)
            return FailSell("ScrapBank is already processing another transaction.");

        if (BankState.RecoveryRequired)
            return FailSell("ScrapBank recovery is required. Rejoin/restart this save first.");

        if (!EnsureSaveReady(out string saveError))
            return FailSell("ScrapBank save data is unavailable: " + saveError);

        if (!IsAtCompany())
            return FailSell("SELL is only available at The Company.\n회사에서만 판매할 수 있습니다.");

        if (BankState.Balance <= 0)
            return FailSell("Scrap Money is $0.");

        if (requestedRaw <= 0)
            return FailSell("Sell amount must be greater than 0.");

        Terminal? terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (terminal == null || TimeOfDay.Instance == null || StartOfRound.Instance == null)
            return FailSell("Game sale state is not ready.");

        // Example with a $1,000 balance, a $500 request and rate 0.8: $500 is used, 500 * 0.8 =
        // 400 credits are paid, and $500 remains. A fraction such as 333 * 0.8 = 266.4 is
        // truncated to 266.
        long requestedUsed = Math.Min(requestedRaw, BankState.Balance);
        float rate = Mathf.Max(0f, StartOfRound.Instance.companyBuyingRate);
        long sellable = (long)(requestedUsed * rate);

        // A zero or tiny rate can round the payout down to 0; refusing here keeps bank value from
        // being spent for nothing.
        if (sellable <= 0)
            return FailSell($"Current Company rate ({Mathf.RoundToInt(rate * 100)}%) would pay $0.");

        if (sellable > int.MaxValue)
            return FailSell("Sale is too large for the game's credit counter.");

        int credits = (int)sellable;
        long nextBalance = checked(BankState.Balance - requestedUsed);
        int oldCredits = terminal.groupCredits;
        int oldQuota = TimeOfDay.Instance.quotaFulfilled;

        // The additions are done in long so that neither the terminal credits nor the quota
        // counter can wrap past int.MaxValue.
        if ((long)oldCredits + credits > int.MaxValue || (long)oldQuota + credits > int.MaxValue)
            return FailSell("Sale would overflow the game's credit/quota counters.");

        int newCredits = oldCredits + credits;
        int newQuota = oldQuota + credits;

        if (!EnsureRollbackBaseline(out string rollbackError))
            return FailSell("Could not prepare a rollback checkpoint: " + rollbackError);

        // The steps run synchronously in one call: local balance, then world credits and quota,
        // then the popup, then the broadcast. Its profit argument lets clients show the same
        // popup.
        _sellRunning = true;
        BankState.SetBalanceLocal(nextBalance);
        ApplyWorldSaleState(newCredits, newQuota);
        ShowVanillaSaleReward(credits, newCredits);
        NetworkBridge.BroadcastWorldState(nextBalance, newCredits, newQuota, credits);
        _sellRunning = false;

        int rate100 = Mathf.RoundToInt(rate * 100);
        return new SellResult(
            true,
            requestedUsed,
            credits,
            nextBalance,
            rate100,
            $"SALE COMPLETE\nBank used: ${requestedUsed:N0}\nRate: {rate100}%\nReceived: ${credits:N0}\nBalance: ${nextBalance:N0}\nPending vanilla save.");
    }

    /// <summary>
    /// Sells the whole balance. The save check runs first so that Balance is read from loaded data.
    /// </summary>
    internal static SellResult SellAll()
    {
        if (!EnsureSaveReady(out string saveError))
            return FailSell("ScrapBank save data is unavailable: " + saveError);
        return SellRaw(BankState.Balance);
    }

    /// <summary>
    /// Sells just enough bank value to cover the remaining quota, capped at the balance. With a
    /// quota of 1,300, 1,000 fulfilled and rate 0.7, the remaining 300 needs ceil(300 / 0.7) = 429
    /// raw, which pays 300 credits after truncation.
    /// </summary>
    internal static SellResult SellQuota()
    {
        if (!IsAtCompany())
            return FailSell("SELL is only available at The Company.\n회사에서만 판매할 수 있습니다.");

        if (!EnsureSaveReady(out string saveError))
            return FailSell("ScrapBank save data is unavailable: " + saveError);

        if (TimeOfDay.Instance == null || StartOfRound.Instance == null)
            return FailSell("Game quota state is not ready.");

        int remaining = Math.Max(0, TimeOfDay.Instance.profitQuota - TimeOfDay.Instance.quotaFulfilled);
        if (remaining <= 0)
            return FailSell("Quota is already fulfilled.");

        float rate = Mathf.Max(0f, StartOfRound.Instance.companyBuyingRate);
        if (rate <= 0f)
            return FailSell("Company buying rate is 0%.");

        long neededRaw = (long)Math.Ceiling(remaining / (double)rate);
        return SellRaw(Math.Min(neededRaw, BankState.Balance));
    }

    // ============================================================
    // Multiplayer / 로드
    // ============================================================

    internal static void LoadHostBalanceAndRecover()
    {
        if (!IsServer || GameNetworkManager.Instance == null)
            return;

        ResetCheckpointTracking();
        if (!SaveStore.TryLoadBalance(out _, out string err))
        {
            Plugin.Log.LogError("ScrapBank persistence disabled for this session: " + err);
            return;
        }

        TryStartRoutine(RecoverAfterLoad(), "load recovery");
    }

    /// <summary>
    /// Waits two frames, then finishes any journaled store before any journaled sale. Finally it
    /// broadcasts balance, credits and quota with profit 0, so clients resync without a sale popup.
    /// </summary>
    private static IEnumerator RecoverAfterLoad()
    {
        yield return null;
        yield return null;

        RecoverStorePending();
        RecoverSalePending();
        NetworkBridge.BroadcastWorldState(
            BankState.Balance,
            UnityEngine.Object.FindObjectOfType<Terminal>()?.groupCredits ?? 0,
            TimeOfDay.Instance?.quotaFulfilled ?? 0,
            0);
    }

    /// <summary>
    /// Replays an interrupted store journal. If a commit exists, the committed balance is restored
    /// and any journaled item still in the ship is despawned as a duplicate. Otherwise only items
    /// missing from the ship are credited, on top of the balance recorded before the store.
    /// </summary>
    private static void RecoverStorePending()
    {
        if (!SaveStore.TryGetStorePending(out StorePending pending))
            return;

        Plugin.Log.LogWarning("Recovering STORE transaction " + pending.TxId + ".");
        Dictionary<string, int> expected = BuildCounts(pending.Records);

        if (SaveStore.TryReadCommit(pending.Commit, pending.TxId, out long committedBalance))
        {
            // A save is attempted only when the loaded balance differs from the committed one.
            if (BankState.Balance != committedBalance && !SaveStore.TrySaveBalance(committedBalance, out string restoreError))
            {
                BankState.RecoveryRequired = true;
                Plugin.Log.LogError("Could not restore committed STORE balance: " + restoreError);
                return;
            }

            int removed = RemoveMatchingPhysicalItems(expected);
            // The journal is cleared only after the ship items are saved, so a failed save leaves
            // it to be replayed on the next load.
            if (ForceSaveMethod("SaveItemsInShip", out string shipSaveError))
                SaveStore.ClearStorePending();
            else
                Plugin.Log.LogWarning("Committed STORE recovery could not force ship save: " + shipSaveError);
            Plugin.Log.LogWarning($"Committed STORE recovery removed {removed} stale physical duplicate(s).");
            return;
        }

        // Current counts include every scrap object in the ship room and ignore the held,
        // zero-value and exclusion settings. A journaled item still present in any form is
        // therefore not credited.
        Dictionary<string, int> current = BuildCurrentCounts();
        int missingItems = 0;
        long missingValue = 0;
        // Example: the journal holds three $44 items of one name and the ship has one, so 2 are
        // missing and $88 is credited. Keys that do not split are skipped.
        foreach (KeyValuePair<string, int> pair in expected)
        {
            int actual = current.TryGetValue(pair.Key, out int found) ? found : 0;
            int missingCount = Math.Max(0, pair.Value - actual);
            if (missingCount <= 0 || !TrySplitCountKey(pair.Key, out _, out int value))
                continue;
            missingItems += missingCount;
            missingValue += (long)missingCount * value;
        }

        // No missing item means none of the despawns reached a save, so the journal is dropped and
        // the balance is left as loaded.
        if (missingItems == 0)
        {
            SaveStore.ClearStorePending();
            Plugin.Log.LogWarning("Uncommitted STORE journal found, but no persisted removals were detected; transaction was cancelled.");
            return;
        }

        long recoveredBalance = checked(pending.OldBalance + missingValue);
        // The journal is first rewritten to list only the missing items, then the recovered
        // balance is committed, and only then is it cleared. Either failure locks transactions
        // through RecoveryRequired.
        if (!SaveStore.TryReplaceStoreRecords(pending.TxId, RecordsForMissing(expected, current), out string recordsError))
        {
            BankState.RecoveryRequired = true;
            Plugin.Log.LogError("STORE automatic recovery could not update the journal: " + recordsError);
            return;
        }

        if (!SaveStore.TryCommitStore(pending.TxId, recoveredBalance, out string commitError))
        {
            BankState.RecoveryRequired = true;
            Plugin.Log.LogError("STORE automatic recovery could not commit the recovered balance: " + commitError);
            return;
        }

        SaveStore.ClearStorePending();
        NetworkBridge.BroadcastBalance(recoveredBalance);
        Plugin.Log.LogWarning($"Recovered {missingItems} removed scrap item(s), ${missingValue:N0}; Scrap Money=${recoveredBalance:N0}.");
    }

    /// <summary>
    /// An uncommitted sale journal is simply dropped. A committed one restores the post-sale
    /// balance, then reconciles credits and quota, each of which must equal either its recorded old
    /// or new value.
    /// </summary>
    private static void RecoverSalePending()
    {
        if (!SaveStore.TryGetSalePending(out SalePending pending, out bool committed))
            return;

        Plugin.Log.LogWarning($"Recovering SALE transaction {pending.TxId}; committed={committed}.");
        if (!committed)
        {
            SaveStore.ClearSalePending();
            return;
        }

        if (BankState.Balance != pending.NewBalance && !SaveStore.TrySaveBalance(pending.NewBalance, out string restoreError))
        {
            BankState.RecoveryRequired = true;
            Plugin.Log.LogError("Could not restore committed SALE balance: " + restoreError);
            return;
        }

        Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (terminal == null || TimeOfDay.Instance == null)
        {
            BankState.RecoveryRequired = true;
            return;
        }

        bool creditsOk = ReconcileIntState("credits", terminal.groupCredits, pending.OldCredits, pending.NewCredits, v => terminal.groupCredits = v);
        bool quotaOk = ReconcileIntState("quota", TimeOfDay.Instance.quotaFulfilled, pending.OldQuota, pending.NewQuota, v => TimeOfDay.Instance.quotaFulfilled = v);

        if (!creditsOk || !quotaOk)
        {
            BankState.RecoveryRequired = true;
            Plugin.Log.LogError("SALE recovery found ambiguous vanilla state. Automatic transactions are locked to avoid duplication/loss.");
            return;
        }

        // The quota display is refreshed and clients are synced before SaveGameValues is forced.
        // The journal is cleared only if that save succeeds.
        TimeOfDay.Instance.UpdateProfitQuotaCurrentTime();
        NetworkBridge.BroadcastWorldState(pending.NewBalance, terminal.groupCredits, TimeOfDay.Instance.quotaFulfilled, 0);
        if (ForceSaveMethod("SaveGameValues", out string saveError))
            SaveStore.ClearSalePending();
        else
            Plugin.Log.LogWarning("SALE recovery could not force save: " + saveError);
    }

    /// <summary>
    /// Example with old 500 and new 900: current 900 means the change is already applied, current
    /// 500 is moved to 900, and any other value such as 700 is reported as ambiguous and left
    /// unchanged.
    /// </summary>
    private static bool ReconcileIntState(string label, int current, int oldValue, int newValue, Action<int> set)
    {
        if (current == newValue)
            return true;
        if (current == oldValue)
        {
            set(newValue);
            return true;
        }
        Plugin.Log.LogError($"Ambiguous {label} during recovery: current={current}, expected old={oldValue} or new={newValue}.");
        return false;
    }

    /// <summary>
    /// Mirrors host state on a receiver, skipping a missing terminal or TimeOfDay. The sale popup
    /// shows only when profit is positive, and recovery broadcasts pass 0 to avoid it.
    /// </summary>
    internal static void ApplyClientWorldState(long balance, int credits, int quota, int profit)
    {
        BankState.SetBalanceLocal(balance);
        Terminal? t = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (t != null)
            t.groupCredits = credits;
        if (TimeOfDay.Instance != null)
        {
            TimeOfDay.Instance.quotaFulfilled = quota;
            TimeOfDay.Instance.UpdateProfitQuotaCurrentTime();
        }
        if (profit > 0)
            ShowVanillaSaleReward(profit, credits);
    }

    // ------------------------------------------------------------
    // Vanilla-style reward popup / sound
    // ------------------------------------------------------------

    private static void ShowVanillaSaleReward(int profit, int newCredits)
    {
        if (profit <= 0)
            return;

        try
        {
            HUDManager? hud = HUDManager.Instance;
            if (hud == null)
                return;

            MethodInfo? method = AccessTools.Method(
                typeof(HUDManager),
                "DisplayCreditsEarning",
                new[] { typeof(int), typeof(GrabbableObject[]), typeof(int) });

            if (method != null)
            {
                method.Invoke(hud, new object[] { profit, Array.Empty<GrabbableObject>(), newCredits });
            }
            else
            {
                hud.DisplayTip("ITEMS SOLD", $"Received ${profit:N0}", false, false, "GJ_ScrapBank_SaleFallback");
            }

            PlaySaleSuccessSound(hud);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not show vanilla sale reward popup: " + ex.GetBaseException().Message);
        }
    }

    private static void PlaySaleSuccessSound(HUDManager hud)
    {
        try
        {
            TryStartRoutine(PlaySaleSuccessSoundRoutine(hud), "sale success sound");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not start vanilla sale sound routine: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Picks an add clip and a finish clip. The finish clip falls back to reachedQuotaSFX, then
    /// globalNotificationSFX, and the add clip falls back to the finish clip.
    /// </summary>
    private static IEnumerator PlaySaleSuccessSoundRoutine(HUDManager hud)
    {
        AudioClip? addClip = hud.addToScrapTotalSFX;
        AudioClip? finishClip = hud.finishAddingToTotalSFX;

        if (finishClip == null)
            finishClip = hud.reachedQuotaSFX;
        if (finishClip == null)
            finishClip = hud.globalNotificationSFX;
        if (addClip == null)
            addClip = finishClip;

        if (addClip == null && finishClip == null)
        {
            Plugin.Log.LogWarning("Sale popup shown, but no vanilla sale/reward AudioClip was available.");
            yield break;
        }

        foreach (AudioClip? clip in new[] { addClip, finishClip })
        {
            if (clip == null)
                continue;

            try
            {
                // Clips that are still unloaded are asked to load. The loop below then polls in
                // 0.05 s real-time steps for up to about one second, then plays anyway.
                if (clip.loadState == AudioDataLoadState.Unloaded)
                    clip.LoadAudioData();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("AudioClip load request failed: " + ex.Message);
            }
        }

        float wait = 0f;
        while (wait < 1.0f)
        {
            bool addReady = addClip == null || addClip.loadState == AudioDataLoadState.Loaded;
            bool finishReady = finishClip == null || finishClip.loadState == AudioDataLoadState.Loaded;
            if (addReady && finishReady)
                break;

            wait += 0.05f;
            yield return new WaitForSecondsRealtime(0.05f);
        }

        // HUD.UIAudio is preferred. When it is null, a temporary 2D source is created here and
        // destroyed at the end of the routine.
        AudioSource? uiSource = hud.UIAudio;
        GameObject? fallbackObject = null;
        bool usingFallback = false;
        if (uiSource == null)
        {
            // Use an unbound 2D AudioSource.
            try
            {
                fallbackObject = new GameObject("ScrapBank_SaleSuccessSFX");
                uiSource = fallbackObject.AddComponent<AudioSource>();
                uiSource.playOnAwake = false;
                uiSource.loop = false;
                uiSource.spatialBlend = 0f;
                uiSource.volume = 1f;
                uiSource.ignoreListenerPause = true;
                uiSource.priority = 0;
                uiSource.bypassEffects = true;
                uiSource.bypassListenerEffects = true;
                uiSource.bypassReverbZones = true;
                usingFallback = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not create sale AudioSource: " + ex.GetBaseException().Message);
                if (fallbackObject != null)
                    UnityEngine.Object.Destroy(fallbackObject);
                yield break;
            }
        }

        // Real-time waits together with ignoreListenerPause let the sequence play even while game
        // time or the audio listener is paused.
        try
        {
            uiSource.ignoreListenerPause = true;
        }
        catch
        {
        }

        if (addClip != null)
        {
            try
            {
                uiSource.PlayOneShot(addClip);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not play CounterAdd SFX: " + ex.GetBaseException().Message);
            }
        }

        // A 0.12 s real-time gap separates the two clips.
        yield return new WaitForSecondsRealtime(0.12f);

        if (finishClip != null)
        {
            try
            {
                uiSource.PlayOneShot(finishClip);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not play CounterAddFinish SFX: " + ex.GetBaseException().Message);
            }
        }

        Plugin.Log.LogInfo(
            $"[Sale] Played vanilla counter SFX sequence: {(addClip != null ? addClip.name : "none")} -> {(finishClip != null ? finishClip.name : "none")}; source={(usingFallback ? "direct-2D" : "HUD.UIAudio")}; listenerVolume={AudioListener.volume:0.00}");

        // The fallback object is kept alive for the longer clip plus 0.1 s, capped at 3 s, so
        // Destroy does not cut off the one-shot sounds.
        float duration = Math.Max(addClip != null ? addClip.length : 0f, finishClip != null ? finishClip.length : 0f);
        if (duration > 0f)
            yield return new WaitForSecondsRealtime(Mathf.Min(duration + 0.10f, 3.0f));

        if (fallbackObject != null)
            UnityEngine.Object.Destroy(fallbackObject);
    }

    /// <summary>
    /// Host side of a sale: writes credits and quota into the local game objects and refreshes the
    /// quota display, skipping any object that is missing.
    /// </summary>
    private static void ApplyWorldSaleState(int credits, int quota)
    {
        Terminal? t = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (t != null)
            t.groupCredits = credits;
        if (TimeOfDay.Instance != null)
        {
            TimeOfDay.Instance.quotaFulfilled = quota;
            TimeOfDay.Instance.UpdateProfitQuotaCurrentTime();
        }
    }

    /// <summary>
    /// Takes a fast path when the balance is loaded and the save is marked healthy; otherwise it
    /// tries to load the balance again.
    /// </summary>
    private static bool EnsureSaveReady(out string error)
    {
        error = string.Empty;
        if (BankState.Loaded && BankState.SaveHealthy)
            return true;

        return SaveStore.TryLoadBalance(out _, out error);
    }

    /// <summary>
    /// Eligible means all of these: scrap, in the ship room, and spawned on the network. It must
    /// also not be held or pocketed unless AllowHeldScrap is on, must have a positive value unless
    /// IncludeZeroValueScrap is on, and must not be listed in ExcludedItemNames.
    /// </summary>
    private static bool IsEligibleShipScrap(GrabbableObject g)
    {
        if (g == null || g.itemProperties == null || !g.itemProperties.isScrap || !g.isInShipRoom)
            return false;

        if (g.NetworkObject == null || !g.NetworkObject.IsSpawned)
            return false;

        if (!ScrapBankConfig.AllowHeldScrap.Value && (g.isHeld || g.isPocketed || g.playerHeldBy != null))
            return false;

        if (!ScrapBankConfig.IncludeZeroValueScrap.Value && g.scrapValue <= 0)
            return false;

        return !IsExcluded(g);
    }

    /// <summary>
    /// Exclusion entries are comma-separated and compared, ignoring case, against the item name and
    /// the GameObject name without (Clone). There is no other normalisation, so Gift does not match
    /// Gift Box here.
    /// </summary>
    private static bool IsExcluded(GrabbableObject g)
    {
        string configured = ScrapBankConfig.ExcludedItemNames.Value ?? string.Empty;
        if (string.IsNullOrWhiteSpace(configured))
            return false;

        string stableName = GetStableName(g);
        string objectName = g.name.Replace("(Clone)", string.Empty).Trim();

        foreach (string entry in configured.Split(','))
        {
            string trimmed = entry.Trim();
            if (trimmed.Length == 0)
                continue;
            if (string.Equals(trimmed, stableName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, objectName, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Blacklist entries are normalised the same way as item names, so 'Gift Box', 'gift-box' and
    /// 'GIFTBOX' all match an item named Gift Box.
    /// </summary>
    private static bool IsScrapAllBlacklisted(GrabbableObject g)
    {
        string configured = ScrapBankConfig.ScrapAllBlacklist.Value ?? string.Empty;
        if (string.IsNullOrWhiteSpace(configured))
            return false;

        string stableName = GetStableName(g);
        string objectName = g.name.Replace("(Clone)", string.Empty).Trim();
        string normalizedStableName = NormalizeItemToken(stableName);
        string normalizedObjectName = NormalizeItemToken(objectName);

        foreach (string entry in configured.Split(','))
        {
            string trimmed = entry.Trim();
            if (trimmed.Length == 0)
                continue;

            string normalizedEntry = NormalizeItemToken(trimmed);
            if (normalizedEntry == normalizedStableName || normalizedEntry == normalizedObjectName)
                return true;

            // Lenient alias for users who type "gift" instead of "gift box".
            if (normalizedEntry == "gift" && normalizedObjectName == "giftbox")
                return true;
        }

        return false;
    }

    /// <summary>
    /// Keeps only letters and digits, lower-cased invariantly: Whoopie-Cushion becomes
    /// whoopiecushion.
    /// </summary>
    private static string NormalizeItemToken(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        StringBuilder sb = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            if (char.IsLetterOrDigit(c))
                sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Prefers the item's itemName and falls back to the GameObject name without the (Clone) suffix
    /// that Unity adds to instantiated copies. This name drives grouping, journal keys and name
    /// matching.
    /// </summary>
    private static string GetStableName(GrabbableObject g)
    {
        if (g?.itemProperties != null && !string.IsNullOrWhiteSpace(g.itemProperties.itemName))
            return g.itemProperties.itemName;
        return g != null ? g.name.Replace("(Clone)", string.Empty).Trim() : "Unknown";
    }

    /// <summary>
    /// A count key joins value and name with a separator character, so 44 and Bottles become 44,
    /// the separator, then Bottles. Only the first separator splits, so names may contain anything
    /// after it.
    /// </summary>
    private static string CountKey(string name, int value) => value.ToString() + "\u001F" + name;
    /// <summary>
    /// Fails when the separator is missing or comes first, or when the prefix is not an int; name
    /// then stays Unknown and value stays 0.
    /// </summary>
    private static bool TrySplitCountKey(string key, out string name, out int value)
    {
        name = "Unknown";
        value = 0;
        int sep = key.IndexOf('\u001F');
        if (sep <= 0)
            return false;
        if (!int.TryParse(key.Substring(0, sep), out value))
            return false;
        name = key.Substring(sep + 1);
        return true;
    }

    /// <summary>
    /// Counts journal records per name-and-value key, with case ignored. Unparsable records are
    /// skipped, and a null sequence gives an empty map.
    /// </summary>
    private static Dictionary<string, int> BuildCounts(IEnumerable<string> records)
    {
        Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (string record in records ?? Array.Empty<string>())
        {
            if (!SaveStore.TryParseItemRecord(record, out string name, out int value))
                continue;
            string key = CountKey(name, value);
            counts[key] = counts.TryGetValue(key, out int old) ? old + 1 : 1;
        }
        return counts;
    }

    private static Dictionary<string, int> BuildCurrentCounts()
    {
        Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (GrabbableObject g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            if (g == null || g.itemProperties == null || !g.itemProperties.isScrap || !g.isInShipRoom)
                continue;
            string key = CountKey(GetStableName(g), Math.Max(0, g.scrapValue));
            counts[key] = counts.TryGetValue(key, out int old) ? old + 1 : 1;
        }
        return counts;
    }

    /// <summary>
    /// Produces one record per missing copy: an expected count of 3 with 1 present gives two
    /// records of that name and value.
    /// </summary>
    private static string[] RecordsForMissing(Dictionary<string, int> expected, Dictionary<string, int> present)
    {
        List<string> result = new List<string>();
        foreach (KeyValuePair<string, int> pair in expected)
        {
            int actual = present.TryGetValue(pair.Key, out int found) ? found : 0;
            int missing = Math.Max(0, pair.Value - actual);
            if (!TrySplitCountKey(pair.Key, out string name, out int value))
                continue;
            for (int i = 0; i < missing; i++)
                result.Add(SaveStore.MakeItemRecord(name, value));
        }
        return result.ToArray();
    }

    /// <summary>
    /// Despawns at most the listed count per key among scrap in the ship room, working on a copy so
    /// the caller's map stays unchanged. A failed despawn does not use up the count, so a later
    /// matching item can take its place.
    /// </summary>
    private static int RemoveMatchingPhysicalItems(Dictionary<string, int> toRemove)
    {
        int removed = 0;
        Dictionary<string, int> remaining = new Dictionary<string, int>(toRemove, StringComparer.OrdinalIgnoreCase);
        foreach (GrabbableObject g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            if (g == null || g.itemProperties == null || !g.itemProperties.isScrap || !g.isInShipRoom)
                continue;
            string key = CountKey(GetStableName(g), Math.Max(0, g.scrapValue));
            if (!remaining.TryGetValue(key, out int count) || count <= 0)
                continue;
            try
            {
                NetworkObject? networkObject = g.NetworkObject;
                if (networkObject != null && networkObject.IsSpawned)
                {
                    networkObject.Despawn(true);
                    remaining[key] = count - 1;
                    removed++;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Duplicate cleanup failed for " + key + ": " + ex.Message);
            }
        }
        return removed;
    }

    // ------------------------------------------------------------
    // Native vanilla checkpoint helpers
    // ------------------------------------------------------------

    private static bool EnsureRollbackBaseline(out string error)
    {
        error = string.Empty;
        if (_pendingTransactionSession)
            return true;

        if (!IsServer)
        {
            error = "Only the host/server can create the rollback snapshot.";
            return false;
        }

        if (!SaveStore.TryCreateVanillaRollbackSnapshot(out error))
            return false;

        _pendingTransactionSession = true;
        Plugin.Log.LogInfo($"[Save] ScrapBank transaction is now pending vanilla SaveGame. Current runtime balance=${BankState.Balance:N0}; last saved balance=${BankState.SavedBalance:N0}.");
        return true;
    }

    /// <summary>
    /// Commits the bank only when a session is pending, the host is not disconnecting, and the
    /// balance is loaded. A save that lands mid-store leaves the session pending instead of
    /// committing a half-finished transaction, and a failed commit locks further transactions.
    /// </summary>
    internal static void OnVanillaSaveGameCompleted()
    {
        if (_disconnecting || !_pendingTransactionSession || !IsServer || !BankState.Loaded)
            return;

        if (IsBusy)
        {
            Plugin.Log.LogWarning("[Save] Vanilla SaveGame finished while ScrapBank was still processing; leaving the transaction pending for the next vanilla save.");
            return;
        }

        if (SaveStore.TryCommitAtVanillaSave(BankState.Balance, out string error))
        {
            _pendingTransactionSession = false;
            NetworkBridge.BroadcastBalance(BankState.Balance);
            Plugin.Log.LogInfo("[Save] ScrapBank committed at the same checkpoint as vanilla SaveGame.");
        }
        else
        {
            BankState.RecoveryRequired = true;
            Plugin.Log.LogError("ScrapBank could not commit at vanilla SaveGame: " + error);
        }
    }

    internal static void OnShipLeverStarted()
    {
        MarkCompanyTripStarted();
    }

    internal static void OnShipHasLeft()
    {
        ResetCompanySaleWindow();
    }

    /// <summary>
    /// While a disconnect is under way with a session pending, AllowDisconnectTimeVanillaSave
    /// returns false, so the last vanilla checkpoint stays intact for the restore.
    /// </summary>
    internal static void OnDisconnectStarted()
    {
        _disconnecting = true;
        if (_pendingTransactionSession)
        {
            Plugin.Log.LogInfo("[Save] Disconnect started with unsaved ScrapBank changes. Disconnect-time vanilla saves will be blocked and the rollback snapshot will be restored before the next load.");
        }
    }

    internal static bool AllowDisconnectTimeVanillaSave(string methodName)
    {
        if (_disconnecting && _pendingTransactionSession)
        {
            Plugin.Log.LogInfo("[Save] Blocked disconnect-time " + methodName + "; unsaved ScrapBank changes must not overwrite the last vanilla checkpoint.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// With a session pending, the save gate stays closed for 2 s of real time before both flags
    /// clear; otherwise it opens immediately.
    /// </summary>
    internal static void OnDisconnectFinished()
    {
        ResetCompanySaleWindow();
        if (_pendingTransactionSession)
        {
            Plugin.Log.LogInfo("[Save] Disconnect finished with rollback snapshot still armed for the next load.");
            TryStartRoutine(ClearDisconnectGateAfterDelay(), "disconnect save gate delay");
        }
        else
        {
            _disconnecting = false;
        }
    }

    private static IEnumerator ClearDisconnectGateAfterDelay()
    {
        yield return new WaitForSecondsRealtime(2.0f);
        _disconnecting = false;
        _pendingTransactionSession = false;
    }

    /// <summary>
    /// Runs ahead of a vanilla load. If a snapshot exists, it is restored and local bank state is
    /// reset, so the load sees the pre-session save. Without a snapshot, a lingering disconnect
    /// gate is cleared, and a failed restore leaves the flags as they were.
    /// </summary>
    internal static void RestorePendingRollbackBeforeVanillaLoad()
    {
        if (!SaveStore.HasVanillaRollbackSnapshot())
        {
            if (_disconnecting)
            {
                _disconnecting = false;
                _pendingTransactionSession = false;
            }
            return;
        }

        if (SaveStore.TryRestoreVanillaRollbackSnapshot(out string error))
        {
            BankState.ResetLocal();
            _pendingTransactionSession = false;
            _disconnecting = false;
            Plugin.Log.LogWarning("[Save] Restored pending ScrapBank rollback BEFORE vanilla loaded save data.");
        }
        else
        {
            Plugin.Log.LogError("[Save] Could not restore pending ScrapBank rollback before vanilla load: " + error);
        }
    }

    /// <summary>
    /// Clears both session flags without touching any snapshot files.
    /// </summary>
    internal static void ResetCheckpointTracking()
    {
        _pendingTransactionSession = false;
        _disconnecting = false;
    }

    /// <summary>
    /// Invokes a parameterless GameNetworkManager method by name through reflection. The error
    /// string carries the innermost exception message, because reflection wraps exceptions thrown
    /// by the invoked method.
    /// </summary>
    private static bool ForceSaveMethod(string methodName, out string error)
    {
        error = string.Empty;

        try
        {
            if (GameNetworkManager.Instance == null)
            {
                error = "GameNetworkManager is null.";
                return false;
            }

            MethodInfo? method = AccessTools.Method(typeof(GameNetworkManager), methodName);
            if (method == null)
            {
                error = methodName + " method not found.";
                return false;
            }

            method.Invoke(GameNetworkManager.Instance, null);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.GetBaseException().Message;
            Plugin.Log.LogError($"{methodName} failed: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Opens the sale window as soon as the ship lever starts while the current level is the
    /// Company, before landing.
    /// </summary>
    internal static void MarkCompanyTripStarted()
    {
        StartOfRound? round = StartOfRound.Instance;
        _companySaleWindow = round != null && IsCompanyLevel(round);

        if (_companySaleWindow)
            Plugin.Log.LogInfo("[Company] Sale window opened as soon as the ship lever started the Company trip.");
    }

    internal static void ResetCompanySaleWindow()
    {
        _companySaleWindow = false;
    }

    /// <summary>
    /// Sales are allowed while travelling to, or landed at, the Company level, and stay allowed
    /// once opened until a reset. Any other level, or missing round state, closes the window. The
    /// travellingToNewLevel field is read by reflection and treated as false if it cannot be read.
    /// </summary>
    internal static bool IsAtCompany()
    {
        StartOfRound? round = StartOfRound.Instance;
        if (round == null || round.currentLevel == null)
        {
            _companySaleWindow = false;
            return false;
        }

        if (!IsCompanyLevel(round))
        {
            _companySaleWindow = false;
            return false;
        }

        bool travelling = false;
        try
        {
            FieldInfo? f = AccessTools.Field(typeof(StartOfRound), "travellingToNewLevel");
            if (f != null && f.GetValue(round) is bool b)
                travelling = b;
        }
        catch
        {
        }

        if (travelling || !round.inShipPhase)
            _companySaleWindow = true;

        return _companySaleWindow;
    }

    /// <summary>
    /// Matches when the planet name contains Gordion or Company, ignoring case.
    /// </summary>
    private static bool IsCompanyLevel(StartOfRound round)
    {
        if (round.currentLevel == null)
            return false;

        string name = round.currentLevel.PlanetName ?? string.Empty;
        return name.IndexOf("Gordion", StringComparison.OrdinalIgnoreCase) >= 0 ||
               name.IndexOf("Company", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Failure result that reports the current balance unchanged and zero for every amount.
    /// </summary>
    private static SellResult FailSell(string msg)
    {
        return new SellResult(false, 0, 0, BankState.Balance, 0, msg);
    }
}
