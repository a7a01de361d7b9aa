/*
 * Intercepts terminal command parsing to run scrap bank commands (store, list ship scrap, sell,
 * balance) ahead of the game's parser. The prefix takes candidate inputs from the screen text,
 * normalizes them and passes each to TryHandle; the first one handled becomes a fresh node that
 * clears the screen, and the original method is skipped. Static fields form a state machine shared
 * across calls (list selection, a pending group menu, per-item selection), so a bare number means
 * different things depending on the last screen. The host runs stores through ScrapBankManager
 * callbacks; clients send NetworkBridge requests, and OnNetworkStoreResult redraws the list when
 * the reply arrives.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ELNEVEX.ScrapBank
{
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    internal static class TerminalPatch
    {
        /// <summary>
        /// While true, a bare number is read as a row on the current ship scrap list page.
        /// </summary>
        private static bool _listSelectionMode;
        /// <summary>
        /// One-based page last shown; clamped again before each redraw because storing can shrink
        /// the list.
        /// </summary>
        private static int _activeListPage = 1;
        /// <summary>
        /// True while the ONE/ALL/CANCEL menu is showing; a pending network id of 0 is treated as
        /// no pending group.
        /// </summary>
        private static bool _pendingItemConfirm;
        private static ulong _pendingItemNetworkId;
        private static string _pendingItemDescription = string.Empty;
        /// <summary>
        /// Number echoed back to the player: the page row when picked from the list, otherwise the
        /// absolute index.
        /// </summary>
        private static int _pendingItemDisplayNumber;

        /// <summary>
        /// Group size taken from TryGetDisplayedGroup; it decides whether ONE stores at once or
        /// opens per-item selection.
        /// </summary>
        private static int _pendingGroupCount;
        private static long _pendingGroupTotalValue;
        private static string _pendingGroupValueSummary = string.Empty;

        /// <summary>
        /// While true, a number picks from _singleItemChoices and 0 or a cancel word goes back to
        /// the group menu; TryHandle checks this mode before any other.
        /// </summary>
        private static bool _singleItemSelectionMode;
        private static List<ScrapBankManager.ScrapItemChoice> _singleItemChoices = new List<ScrapBankManager.ScrapItemChoice>();

        /// <summary>
        /// Set when a store has started but its result has not been shown, so a later result
        /// redraws the list; cleared by that redraw or when the store finishes at once.
        /// </summary>
        private static bool _returnToListAfterStore;

        /// <summary>
        /// Returns false with __result set when a command is handled, so the game's own parser is
        /// skipped; otherwise returns true and the game handles the input.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(Terminal __instance, ref TerminalNode __result)
        {
            if (__instance.screenText == null)
            {
                return true;
            }

            // Candidates are produced lazily and tried newest first; the first that TryHandle
            // accepts wins.
            foreach (string candidate in GetInputCandidates(__instance))
            {
                string output;
                if (TryHandle(candidate, out output))
                {
                    try
                    {
                        Plugin.Log.LogInfo("[Terminal] Intercepted: " + candidate);
                    }
                    catch
                    {
                    }

                    TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
                    node.clearPreviousText = true;
                    node.displayText = output + "\n\n";
                    // Typing limit is sized from the text length plus 8 spare characters, with a
                    // floor of 64.
                    node.maxCharactersToType = Math.Max(64, node.displayText.Length + 8);

                    // textAdded is zeroed so the consumed input is not read back as a candidate
                    // for the next command.
                    ResetTerminalInput(__instance);
                    __result = node;
                    return false;
                }
            }

            try
            {
                // Diagnostic only: input that resembles a scrap bank command but was not handled
                // is logged with textAdded and the escaped text; any error here is swallowed so
                // the game's parser still runs.
                string raw = GetLastNonEmptyLine(__instance.screenText.text ?? string.Empty);
                string normalized = NormalizeInput(raw);
                if (LooksLikeOurCommand(normalized))
                {
                    Plugin.Log.LogWarning(string.Format(
                        "[Terminal] ScrapBank-like command was not intercepted. textAdded={0}, tail='{1}'",
                        __instance.textAdded,
                        EscapeForLog(normalized)));
                }
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// When textAdded fits the screen text, the last textAdded characters are taken as the
        /// typed input; if they normalize to something non-blank, that is the only candidate.
        /// Otherwise the last non-empty line is tried, then up to four lines from the final 160
        /// characters, newest first. Repeats are skipped, ignoring case.
        /// </summary>
        private static IEnumerable<string> GetInputCandidates(Terminal terminal)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string all = terminal.screenText?.text ?? string.Empty;

            if (terminal.textAdded > 0 && terminal.textAdded <= all.Length)
            {
                string fromTextAdded = NormalizeInput(all.Substring(all.Length - terminal.textAdded));
                if (!string.IsNullOrWhiteSpace(fromTextAdded))
                {
                    if (seen.Add(fromTextAdded))
                    {
                        yield return fromTextAdded;
                    }

                    yield break;
                }
            }

            string lastLine = NormalizeInput(GetLastNonEmptyLine(all));
            if (!string.IsNullOrWhiteSpace(lastLine) && seen.Add(lastLine))
            {
                yield return lastLine;
            }

            // The 160-character window keeps this fallback cheap; CRs become line breaks, so a
            // CRLF pair yields one empty entry, which RemoveEmptyEntries drops.
            int tailStart = Math.Max(0, all.Length - 160);
            string tail = all.Substring(tailStart).Replace('\r', '\n');
            string[] lines = tail.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Walks back from the last line and stops after four lines or at the first line.
            for (int i = lines.Length - 1; i >= 0 && i >= lines.Length - 4; i--)
            {
                string normalized = NormalizeInput(lines[i]);
                if (!string.IsNullOrWhiteSpace(normalized) && seen.Add(normalized))
                {
                    yield return normalized;
                }
            }
        }

        /// <summary>
        /// CRs are removed before splitting; whitespace-only lines are skipped, and an empty string
        /// is returned when no line has content.
        /// </summary>
        private static string GetLastNonEmptyLine(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            string[] lines = text.Replace("\r", string.Empty).Split('\n');
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                if (!string.IsNullOrWhiteSpace(lines[i]))
                {
                    return lines[i];
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Removes zero-width spaces, BOMs and NULs, collapses whitespace runs to one space, trims,
        /// then strips any leading '&gt;' or ':' prompt characters. For "&gt; :  bank   sell 5",
        /// the builder gives "&gt; : bank sell 5", and the loop strips '&gt;' and then ':' to leave
        /// "bank sell 5".
        /// </summary>
        private static string NormalizeInput(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder(raw.Length);
            bool previousWhitespace = false;
            foreach (char c in raw)
            {
                if (c == '\u200b' || c == '\ufeff' || c == '\0')
                {
                    continue;
                }

                if (char.IsWhiteSpace(c))
                {
                    // The length check keeps leading whitespace from adding a space at the front.
                    if (!previousWhitespace && builder.Length > 0)
                    {
                        builder.Append(' ');
                    }
                    previousWhitespace = true;
                }
                else
                {
                    builder.Append(c);
                    previousWhitespace = false;
                }
            }

            string normalized = builder.ToString().Trim();
            while (normalized.Length > 0 && (normalized[0] == '>' || normalized[0] == ':'))
            {
                normalized = normalized.Substring(1).TrimStart();
            }

            return normalized;
        }

        /// <summary>
        /// Used only for the warning log in Prefix; it approximates what TryHandle accepts in the
        /// current mode, plus command prefixes such as "scrap", which also covers SCRAPBANK and
        /// similar words.
        /// </summary>
        private static bool LooksLikeOurCommand(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string lower = value.TrimStart('/').ToLowerInvariant();
            int ignored;
            if (_singleItemSelectionMode && (int.TryParse(lower, out ignored) ||
                                             lower == "cancel" ||
                                             lower == "back" ||
                                             lower == "deny" ||
                                             lower == "취소"))
            {
                return true;
            }

            if (_pendingItemConfirm &&
                (lower == "1" || lower == "2" || lower == "3" ||
                 lower == "one" || lower == "single" || lower == "all" ||
                 lower == "c" || lower == "confirm" ||
                 lower == "deny" || lower == "cancel" || lower == "back" ||
                 lower == "하나" || lower == "하나만" || lower == "전체" || lower == "전부" || lower == "모두" || lower == "취소"))
            {
                return true;
            }

            if (_listSelectionMode && int.TryParse(lower, out ignored))
            {
                return true;
            }

            return lower == "bank" || lower.StartsWith("bank ", StringComparison.Ordinal) ||
                   lower == "sb" || lower.StartsWith("sb ", StringComparison.Ordinal) ||
                   lower == "ship" || lower.StartsWith("ship ", StringComparison.Ordinal) ||
                   lower == "sell" || lower.StartsWith("sell ", StringComparison.Ordinal) ||
                   lower.StartsWith("scrap", StringComparison.Ordinal);
        }

        private static string EscapeForLog(string value)
        {
            return value.Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// Returns false only for blank input or a first word that no active mode or command
        /// accepts; in every other case it returns true with output set, including usage errors.
        /// Modes are checked from innermost (single item) to outermost (list), then named commands,
        /// so a bare number goes to the deepest active mode.
        /// </summary>
        private static bool TryHandle(string input, out string output)
        {
            output = string.Empty;
            input = NormalizeInput(input);
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            // A null separator array splits on any whitespace.
            string[] parts = input.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return false;
            }

            string command = parts[0].TrimStart('/').ToLowerInvariant();
            NetworkBridge.EnsureRegistered();

            // Single-item mode consumes every input: cancel or 0 goes back, one number picks, and
            // anything else repeats the range prompt. Commands such as BANK do nothing until the
            // player backs out.
            if (_singleItemSelectionMode)
            {
                bool cancelKeyword = command == "cancel" || command == "back" || command == "deny" || command == "취소";

                int singleChoiceNumber;
                if (cancelKeyword || (int.TryParse(command, out singleChoiceNumber) && singleChoiceNumber == 0))
                {
                    _singleItemSelectionMode = false;
                    _singleItemChoices.Clear();
                    output = BuildPendingGroupActionMenu();
                    return true;
                }

                int pickedNumber;
                // Only a lone number picks; input such as "3 4" gets the prompt.
                if (parts.Length == 1 && int.TryParse(command, out pickedNumber))
                {
                    output = ConfirmSpecificItem(pickedNumber);
                    return true;
                }

                output = string.Format(
                    "Choose 1-{0}, or 0 / 취소 to go back.",
                    _singleItemChoices.Count);
                return true;
            }

            // Words not matched here fall through to the commands below, and the pending group
            // stays in place.
            if (_pendingItemConfirm)
            {
                switch (command)
                {
                    case "one":
                    case "하나만":
                    case "single":
                    case "하나":
                    case "confirm":
                    case "1":
                    case "c":
                    {
                        // A group of one is stored straight away; a larger group opens a list of
                        // its items.
                        output = (_pendingGroupCount <= 1)
                                 ? ConfirmPendingItem(false)
                                 : OpenSingleItemSelection();
                        return true;
                    }

                    case "2":
                    case "all":
                    case "전체":
                    case "전부":
                    case "모두":
                    {
                        output = ConfirmPendingItem(true);
                        return true;
                    }

                    // Cancelling returns to the same list page with row selection on again.
                    case "3":
                    case "deny":
                    case "cancel":
                    case "back":
                    case "취소":
                    {
                        ClearPendingItem();
                        _listSelectionMode = true;
                        output = ScrapBankManager.BuildShipScrapList(_activeListPage);
                        return true;
                    }
                }
            }

            // A lone number picks a row; any other input falls through, and list mode stays on.
            if (_listSelectionMode && parts.Length == 1)
            {
                int number;
                if (int.TryParse(command, out number))
                {
                    output = SelectListItem(number);
                    return true;
                }
            }

            if (command == "scrap")
            {
                output = HandleScrap(parts, 1);
                return true;
            }

            // SHIP SCRAP takes the same arguments as SCRAP, shifted one word right.
            if (command == "ship" && parts.Length >= 2 && parts[1].Equals("scrap", StringComparison.OrdinalIgnoreCase))
            {
                output = HandleScrap(parts, 2);
                return true;
            }

            // With the alias disabled, "sell" is not in the accepted list below, so the game
            // handles it.
            if (command == "sell" && ScrapBankConfig.EnableSellAlias.Value)
            {
                output = Sell(parts, 1);
                return true;
            }

            if (command != "bank" &&
                command != "scrapbank" &&
                command != "scrapsell" &&
                command != "sb" &&
                command != "scrapmoney" &&
                command != "scrapstore" &&
                command != "banksell")
            {
                return false;
            }

            if (command == "scrapmoney")
            {
                output = Status();
                return true;
            }

            if (command == "scrapstore")
            {
                output = StoreAll();
                return true;
            }

            if (command == "banksell" || command == "scrapsell")
            {
                output = Sell(parts, 1);
                return true;
            }

            // A bare BANK or SB shows the main screen, and so does any unknown subcommand.
            if (parts.Length == 1)
            {
                output = MainScreen();
                return true;
            }

            string sub = parts[1].ToLowerInvariant();

            if (sub == "money" || sub == "balance" || sub == "status")
            {
                output = Status();
                return true;
            }

            if (sub == "store")
            {
                output = StoreAll();
                return true;
            }

            if (sub == "sell")
            {
                output = Sell(parts, 2);
                return true;
            }

            output = MainScreen();
            return true;
        }

        /// <summary>
        /// argIndex is the position of the first argument after the command words. It accepts ALL,
        /// LIST [page], ITEM n, #n and a positive money amount; anything else returns usage text.
        /// </summary>
        private static string HandleScrap(string[] parts, int argIndex)
        {
            if (parts.Length <= argIndex)
            {
                return "SCRAP <money>\nSCRAP ALL\nSCRAP LIST";
            }

            string token = parts[argIndex].ToLowerInvariant();

            if (token == "all")
            {
                return StoreAll();
            }

            if (token == "list")
            {
                int page = 1;
                if (parts.Length > argIndex + 1)
                {
                    if (!int.TryParse(parts[argIndex + 1], out page) || page <= 0)
                    {
                        return "Use: SCRAP LIST <page>";
                    }
                }

                ClearPendingItem();
                // The page is clamped to pages that exist, pending state is cleared, and list mode
                // is turned on so the next number picks a row.
                _activeListPage = ScrapBankManager.ClampShipScrapListPage(page);
                _listSelectionMode = true;
                return ScrapBankManager.BuildShipScrapList(_activeListPage);
            }

            if (token == "item")
            {
                int absoluteIndex;
                if (parts.Length <= argIndex + 1 ||
                    !int.TryParse(parts[argIndex + 1].TrimStart('#'), out absoluteIndex) ||
                    absoluteIndex <= 0)
                {
                    return "Use: SCRAP ITEM <number>";
                }

                return PrepareStoreOneAbsolute(absoluteIndex);
            }

            if (token.StartsWith("#", StringComparison.Ordinal))
            {
                int absoluteIndex;
                if (!int.TryParse(token.Substring(1), out absoluteIndex) || absoluteIndex <= 0)
                {
                    return "Use: SCRAP #<number>";
                }

                return PrepareStoreOneAbsolute(absoluteIndex);
            }

            long amount;
            // Zero, negative or non-numeric amounts fall through to the usage text.
            if (long.TryParse(token, out amount) && amount > 0)
            {
                return StoreAmount(amount);
            }

            return "Use:\nSCRAP <money>\nSCRAP ALL\nSCRAP LIST";
        }

        /// <summary>
        /// The host starts the store and returns its immediate message; the final result is shown
        /// later as a HUD tip, styled as a warning on failure. A client sends a request instead.
        /// </summary>
        private static string StoreAll()
        {
            if (IsServer())
            {
                string localMessage;
                ScrapBankManager.BeginStoreAll(delegate(ScrapBankManager.StoreResult result)
                {
                    ShowHostResult(result.Message, !result.Success);
                }, out localMessage);
                return localMessage;
            }

            NetworkBridge.RequestStoreAll();
            return "Request sent to host.\nPlease wait...";
        }

        private static string StoreAmount(long amount)
        {
            if (IsServer())
            {
                string localMessage;
                ScrapBankManager.BeginStoreAmount(amount, delegate(ScrapBankManager.StoreResult result)
                {
                    ShowHostResult(result.Message, !result.Success);
                }, out localMessage);
                return localMessage;
            }

            NetworkBridge.RequestStoreAmount(amount);
            return string.Format("Store request: ${0:N0}\nSent to host...", amount);
        }

        /// <summary>
        /// Converts a page row to an absolute index: with a page size of 10, row 4 on page 3 gives
        /// (3 - 1) * 10 + 4 = 24.
        /// </summary>
        private static string SelectListItem(int rowNumber)
        {
            // Rows outside 1 to the page size are rejected, and list mode stays on.
            if (rowNumber <= 0 || rowNumber > ScrapBankManager.ShipListPageSize)
            {
                return string.Format(
                    "Choose 1-{0}, or use SCRAP LIST <page>.",
                    ScrapBankManager.ShipListPageSize);
            }

            int absoluteIndex = ((_activeListPage - 1) * ScrapBankManager.ShipListPageSize) + rowNumber;
            return PrepareStoreOneAbsolute(absoluteIndex, rowNumber);
        }

        /// <summary>
        /// If no group is found, a message is returned and all state is left as it was. On success,
        /// the group's data becomes the pending selection, list mode ends, and the action menu is
        /// returned.
        /// </summary>
        private static string PrepareStoreOneAbsolute(int absoluteIndex, int? displayNumber = null)
        {
            ulong networkId;
            string description;
            int count;
            long totalValue;
            string valueSummary;

            if (!ScrapBankManager.TryGetDisplayedGroup(absoluteIndex, out networkId, out description, out count, out totalValue, out valueSummary))
            {
                return string.Format(
                    "Item group #{0} was not found.\nUse: SCRAP LIST",
                    absoluteIndex);
            }

            _pendingItemNetworkId = networkId;
            _pendingItemDescription = description;
            _pendingItemDisplayNumber = displayNumber ?? absoluteIndex;

            _pendingGroupCount = count;
            _pendingGroupTotalValue = totalValue;
            _pendingGroupValueSummary = valueSummary;

            _pendingItemConfirm = true;
            _listSelectionMode = false;

            return BuildPendingGroupActionMenu();
        }

        /// <summary>
        /// The count suffix appears only for groups of more than one.
        /// </summary>
        private static string BuildPendingGroupActionMenu()
        {
            if (!_pendingItemConfirm || _pendingItemNetworkId == 0)
            {
                return "No scrap group is waiting for a choice.\nUse: SCRAP LIST";
            }

            string countLine = (_pendingGroupCount > 1)
                               ? string.Format(" x{0}", _pendingGroupCount)
                               : string.Empty;

            return
                "=== SCRAP SELECT / 스크랩 선택 ===\n" +
                "Item / 아이템 : " + _pendingItemDescription + countLine + "\n" +
                string.Format("Total / 전체가격 : ${0:N0}\n\n", _pendingGroupTotalValue) +

                "1 / ONE / 하나 = 하나만 팔기\n" +
                "2 / ALL / 전체 = 전체 팔기\n" +
                "3 / CANCEL / 취소 = 취소";
        }

        /// <summary>
        /// The group is looked up again by network id rather than reusing the saved data. If it is
        /// gone, pending state is cleared and the current list is shown.
        /// </summary>
        private static string OpenSingleItemSelection()
        {
            if (!_pendingItemConfirm || _pendingItemNetworkId == 0)
            {
                return "No scrap group is waiting for a choice.\nUse: SCRAP LIST";
            }

            string description;
            List<ScrapBankManager.ScrapItemChoice> choices;

            if (!ScrapBankManager.TryGetDisplayedGroupItems(_pendingItemNetworkId, out description, out choices))
            {
                ClearPendingItem();
                _listSelectionMode = true;
                return "That scrap group is no longer available.\n\n" +
                       CurrentList();
            }

            // With at most one item, that item is stored directly as ONE.
            if (choices.Count <= 1)
            {
                return ConfirmPendingItem(false);
            }

            _singleItemSelectionMode = true;
            _singleItemChoices = choices;

            List<string> lines = new List<string>
            {
                "=== SELECT ONE / 하나 선택 ===",
                string.Format("Item / 아이템 : {0} x{1}", description, choices.Count),
                string.Empty
            };

            for (int i = 0; i < choices.Count; i++)
            {
                // Right-aligns the number to width 2, pads the description to 20 columns and
                // formats the value with separators; rows repeat the group name and differ only by
                // value.
                lines.Add(string.Format("{0,2}. {1,-20} ${2:N0}",
                    i + 1,
                    description,
                    choices[i].Value));
            }

            lines.Add(string.Empty);
            lines.Add("Type price item number + ENTER");
            lines.Add("팔 아이템 번호 입력 + ENTER");
            lines.Add("0 / CANCEL / 취소 = 뒤로");

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Out-of-range numbers keep selection mode and repeat the prompt. Values needed for
        /// messages are copied before all selection state is cleared, then the single chosen
        /// network object is stored.
        /// </summary>
        private static string ConfirmSpecificItem(int oneBasedNumber)
        {
            if (!_singleItemSelectionMode ||
                oneBasedNumber <= 0 ||
                oneBasedNumber > _singleItemChoices.Count)
            {
                return string.Format(
                    "Choose 1-{0}, or 0 / 취소 to go back.",
                    _singleItemChoices.Count);
            }

            ScrapBankManager.ScrapItemChoice selected = _singleItemChoices[oneBasedNumber - 1];

            string description = _pendingItemDescription;
            int displayNumber = _pendingItemDisplayNumber;
            int unitValue = selected.Value;
            ulong specificNetworkId = selected.NetworkObjectId;

            _singleItemSelectionMode = false;
            _singleItemChoices.Clear();
            ClearPendingItem();

            // The callback may run inside BeginStoreItem or later. completedResult catches the
            // first case so its list is returned here. allowDeferredRefresh is set only after that
            // check, so an immediate callback never also redraws the terminal.
            if (IsServer())
            {
                ScrapBankManager.StoreResult? completedResult = null;
                bool allowDeferredRefresh = false;

                string localMessage;
                bool started = ScrapBankManager.BeginStoreItem(
                    specificNetworkId,
                    delegate(ScrapBankManager.StoreResult result)
                    {
                        completedResult = result;
                        ShowHostResult(result.Message, !result.Success);

                        if (allowDeferredRefresh)
                        {
                            RefreshListAfterStore(
                                result.Success,
                                result.ItemCount,
                                result.RawValue,
                                result.NewBalance,
                                result.Message);
                        }
                    },
                    out localMessage);

                _listSelectionMode = true;

                // If the store did not start, its message is shown above the current list and no
                // redraw is awaited.
                if (!started)
                {
                    _returnToListAfterStore = false;
                    return localMessage + "\n\n" + CurrentList();
                }

                if (completedResult.HasValue)
                {
                    ScrapBankManager.StoreResult r = completedResult.Value;
                    _returnToListAfterStore = false;
                    return BuildPostStoreList(
                        r.Success,
                        r.ItemCount,
                        r.RawValue,
                        r.NewBalance,
                        r.Message);
                }

                _returnToListAfterStore = true;
                allowDeferredRefresh = true;

                return string.Format(
    "STORE STARTED\n" +
    "#{0} {1} ${2:N0}\n\n" +
    "Returning to the list when complete...",
    displayNumber, description, unitValue);
            }

            // A client cannot know when the host finishes, so the flag lets OnNetworkStoreResult
            // redraw the list when the reply arrives.
            _returnToListAfterStore = true;
            _listSelectionMode = true;
            NetworkBridge.RequestStoreItem(specificNetworkId);

            return string.Format(
    "STORE REQUEST SENT\n" +
    "#{0} {1} ${2:N0}\n\n" +
    "Returning to the list when the host confirms...",
    displayNumber, description, unitValue);
        }

        /// <summary>
        /// Stores either the whole pending group or one item from it. It follows the same
        /// host/client and immediate/deferred pattern as ConfirmSpecificItem.
        /// </summary>
        private static string ConfirmPendingItem(bool storeWholeGroup)
        {
            // Clearing here also ends any single-item mode left over.
            if (!_pendingItemConfirm || _pendingItemNetworkId == 0)
            {
                ClearPendingItem();
                return "No scrap group is waiting for a choice.\nUse: SCRAP LIST";
            }

            ulong networkId = _pendingItemNetworkId;
            string description = _pendingItemDescription;
            int displayNumber = _pendingItemDisplayNumber;
            int groupCount = _pendingGroupCount;

            // Pending state is cleared before the store starts, so an immediate callback sees no
            // leftover selection.
            ClearPendingItem();

            if (IsServer())
            {
                ScrapBankManager.StoreResult? completedResult = null;
                bool allowDeferredRefresh = false;

                Action<ScrapBankManager.StoreResult> callback =
                    delegate(ScrapBankManager.StoreResult result)
                    {
                        completedResult = result;
                        ShowHostResult(result.Message, !result.Success);

                        if (allowDeferredRefresh)
                        {
                            RefreshListAfterStore(
                                result.Success,
                                result.ItemCount,
                                result.RawValue,
                                result.NewBalance,
                                result.Message);
                        }
                    };

                string localMessage;
                bool started = storeWholeGroup
                    ? ScrapBankManager.BeginStoreItemGroup(networkId, callback, out localMessage)
                    : ScrapBankManager.BeginStoreItem(networkId, callback, out localMessage);

                _listSelectionMode = true;

                if (!started)
                {
                    _returnToListAfterStore = false;
                    return localMessage + "\n\n" + CurrentList();
                }

                if (completedResult.HasValue)
                {
                    ScrapBankManager.StoreResult result = completedResult.Value;

                    _returnToListAfterStore = false;
                    return BuildPostStoreList(
                        result.Success,
                        result.ItemCount,
                        result.RawValue,
                        result.NewBalance,
                        result.Message);
                }

                _returnToListAfterStore = true;
                allowDeferredRefresh = true;

                string mode = storeWholeGroup
                              ? string.Format("ALL x{0}", groupCount)
                              : "ONE";

                return string.Format(
    "STORE STARTED\n" +
    "#{0} {1} ({2})\n\n" +
    "Returning to the list when complete...",
    displayNumber, description, mode);
            }

            _returnToListAfterStore = true;
            _listSelectionMode = true;

            if (storeWholeGroup)
            {
                NetworkBridge.RequestStoreItemGroup(networkId);
            }
            else
            {
                NetworkBridge.RequestStoreItem(networkId);
            }

            string requestMode = storeWholeGroup
                                 ? string.Format("ALL x{0}", groupCount)
                                 : "ONE";

            return string.Format(
    "STORE REQUEST SENT\n" +
    "#{0} {1} ({2})\n\n" +
    "Returning to the list when the host confirms...",
    displayNumber, description, requestMode);
        }

        /// <summary>
        /// Results that arrive while this terminal is not waiting after a store are ignored.
        /// </summary>
        internal static void OnNetworkStoreResult(bool success, int itemCount, long rawValue, long newBalance, string message)
        {
            if (!_returnToListAfterStore)
            {
                return;
            }

            RefreshListAfterStore(success, itemCount, rawValue, newBalance, message);
        }

        /// <summary>
        /// The flag is cleared first, so a repeated result does not redraw twice. The node's text
        /// has no scrap help markers, so TerminalHelpPatch leaves it alone when it loads. textAdded
        /// is zeroed on both sides of LoadNewNode so no stale input remains afterwards.
        /// </summary>
        private static void RefreshListAfterStore(bool success, int itemCount, long rawValue, long newBalance, string message)
        {
            _returnToListAfterStore = false;
            _listSelectionMode = true;

            string text = BuildPostStoreList(success, itemCount, rawValue, newBalance, message);

            try
            {
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                // With no terminal in the scene, state has already been updated and the text is
                // dropped.
                if (terminal == null)
                {
                    return;
                }

                TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
                node.clearPreviousText = true;
                node.displayText = text + "\n\n";
                node.maxCharactersToType = Math.Max(64, node.displayText.Length + 8);
                ResetTerminalInput(terminal);
                terminal.LoadNewNode(node);
                ResetTerminalInput(terminal);
            }
            catch (Exception ex)
            {
                try
                {
                    Plugin.Log.LogWarning("Could not return terminal to SCRAP LIST: " + ex.GetBaseException().Message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Success shows the count, value and new balance; failure shows the host's message. The
        /// page is clamped because storing may remove the last page.
        /// </summary>
        private static string BuildPostStoreList(bool success, int itemCount, long rawValue, long newBalance, string message)
        {
            _activeListPage = ScrapBankManager.ClampShipScrapListPage(_activeListPage);

            string resultText = success
                                ? string.Format("STORED: {0} item(s)  +${1:N0}\nScrap Money: ${2:N0}", itemCount, rawValue, newBalance)
                                : message;

            return resultText + "\n\n" + CurrentList();
        }

        private static string CurrentList()
        {
            _activeListPage = ScrapBankManager.ClampShipScrapListPage(_activeListPage);
            return ScrapBankManager.BuildShipScrapList(_activeListPage);
        }

        /// <summary>
        /// A failure only logs at debug level; the caller's flow continues.
        /// </summary>
        private static void ResetTerminalInput(Terminal terminal)
        {
            try
            {
                terminal.textAdded = 0;
            }
            catch (Exception ex)
            {
                try
                {
                    Plugin.Log.LogDebug("Could not reset terminal input state: " + ex.Message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Clears the group and single-item state but leaves list mode and _returnToListAfterStore
        /// alone; callers set list mode themselves.
        /// </summary>
        private static void ClearPendingItem()
        {
            _pendingItemConfirm = false;
            _pendingItemNetworkId = 0;
            _pendingItemDescription = string.Empty;
            _pendingItemDisplayNumber = 0;

            _pendingGroupCount = 0;
            _pendingGroupTotalValue = 0;
            _pendingGroupValueSummary = string.Empty;

            _singleItemSelectionMode = false;
            _singleItemChoices.Clear();
        }

        /// <summary>
        /// Mode codes are 0 for a raw amount, 1 for ALL and 2 for QUOTA, and the same codes go to
        /// the host in RequestSell. The host sells at once and returns the sale message.
        /// </summary>
        private static string Sell(string[] parts, int index)
        {
            if (!ScrapBankManager.IsAtCompany())
            {
                return "SELL is only available at The Company.\n회사에서만 판매할 수 있습니다.";
            }

            if (parts.Length <= index)
            {
                return "Use: SELL <money|QUOTA|ALL>";
            }

            string token = parts[index].ToLowerInvariant();
            int mode;
            // amount stays 0 for ALL and QUOTA.
            long amount = 0;

            if (token == "all")
            {
                mode = 1;
            }
            else if (token == "quota")
            {
                mode = 2;
            }
            else if (long.TryParse(token, out amount) && amount > 0)
            {
                mode = 0;
            }
            else
            {
                return "Invalid amount.\nExample: SELL 2000";
            }

            if (IsServer())
            {
                ScrapBankManager.SellResult r =
                    mode == 1 ? ScrapBankManager.SellAll() :
                    mode == 2 ? ScrapBankManager.SellQuota() :
                    ScrapBankManager.SellRaw(amount);

                return r.Message;
            }

            NetworkBridge.RequestSell(mode, amount);
            return "Sale request sent to host.\nPlease wait...";
        }

        private static string Status()
        {
            // When nothing is loaded yet, the host asks SaveStore to load and a client asks for a
            // sync. The balance shown is whatever BankState holds at this moment.
            if (!BankState.Loaded)
            {
                if (IsServer())
                {
                    long ignored;
                    string message;
                    SaveStore.TryLoadBalance(out ignored, out message);
                }
                else
                {
                    NetworkBridge.RequestSync();
                }
            }

            string recoveryLine = BankState.RecoveryRequired
                                  ? "\nSTATUS : RECOVERY REQUIRED"
                                  : string.Empty;

            return string.Format(
                "=== SCRAP BANK ===\nScrap Money : ${0:N0}{1}",
                BankState.Balance,
                recoveryLine);
        }

        /// <summary>
        /// Balance and status from Status, followed by a command summary.
        /// </summary>
        private static string MainScreen()
        {
            return Status() +
                   "\n\n=== SELL MONEY ===\n" +
                   "SCRAP <money>\n" +
                   "SCRAP ALL\n" +
                   "SCRAP LIST\n\n" +
                   "SELL <money>\n" +
                   "SELL QUOTA\n" +
                   "SELL ALL";
        }

        /// <summary>
        /// False when no NetworkManager exists, so that case takes the client request path.
        /// </summary>
        private static bool IsServer()
        {
            return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        }

        /// <summary>
        /// Shows text as a HUD tip, styled as a warning when asked; it does nothing without a HUD,
        /// and any exception is swallowed.
        /// </summary>
        internal static void ShowHostResult(string text, bool warning)
        {
            try
            {
                if (HUDManager.Instance != null)
                {
                    HUDManager.Instance.DisplayTip(
                        "ScrapBank",
                        text,
                        warning,
                        false,
                        "GJ_ScrapBank_HostResult");
                }
            }
            catch
            {
            }
        }
    }
}
