/*
 * Types the host's bank commands into the patched terminal and checks the screens, the ship, the
 * balance, credits and quota, and the HUD and sound lines collected in Output. The tests cover
 * plugin loading and the help entry, then the bank screen and storing all or by amount with
 * per-frame despawns. They also cover the paged ship list with its group menu and price picker,
 * and selling at the company. Frames advances the game so batched despawns and the sale's sounds
 * can finish before the asserts.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using ELNEVEX.ScrapBank;
using HarmonyLib;
using Xunit;

namespace ScrapBank.Tests
{
    /// <summary>The host's terminal jobs, typed as the example types them.</summary>
    public class TerminalJobTests : TestGame
    {
        /// <summary>
        /// Starting on this moon is what lets SELL run; elsewhere it is refused.
        /// </summary>
        private const string Company = "71 Gordion";

        [Fact]
        public void Loading_binds_the_settings_to_the_cfg_file_and_applies_the_patches()
        {
            // DespawnBatchSize 5 is kept, but this ScrapAllBlacklist is replaced by the default
            // both in memory and in the written cfg. EnableSellAlias is written as False when it
            // is not set.
            Start(config: new[] { "[Storage]", "DespawnBatchSize = 5", "ScrapAllBlacklist = Apparatus, Bee hive, Fancy lamp" });

            Assert.Equal(5, ScrapBankConfig.DespawnBatchSize.Value);
            Assert.Equal("Key, Gift, Kitchen knife, Shotgun, Whoopie cushion", ScrapBankConfig.ScrapAllBlacklist.Value);
            string cfg = File.ReadAllText(Path.Combine(Folder, "config", PluginInfo.PLUGIN_GUID + ".cfg"));
            Assert.Contains("DespawnBatchSize = 5", cfg);
            Assert.Contains("ScrapAllBlacklist = Key, Gift, Kitchen knife, Shotgun, Whoopie cushion", cfg);
            Assert.Contains("EnableSellAlias = False", cfg);
            // Both terminal methods carry patches owned by the plugin's GUID; every typed line and
            // every page load in these tests passes through them.
            Assert.Contains(PluginInfo.PLUGIN_GUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(Terminal), "ParsePlayerSentence")).Owners);
            Assert.Contains(PluginInfo.PLUGIN_GUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(Terminal), "LoadNewNode")).Owners);
        }

        [Fact]
        public void Help_shows_the_bank_entry_after_the_other_section_once()
        {
            Start();
            // The entry sits between OTHER and LOCKER, and a second HELP still shows it once, so
            // the insertion is not repeated.
            Assert.Matches(">OTHER\n.+\n\n>BANK\n.+\n\n>LOCKER", Enter("help"));
            Assert.Single(Regex.Matches(Enter("help"), ">BANK"));
        }

        /// <summary>
        /// Each word works alone, and text after bank does not change the screen.
        /// </summary>
        [Theory]
        [InlineData("bank")]
        [InlineData("SB")]
        [InlineData("scrapbank")]
        [InlineData("bank whatever")]
        public void Bank_words_show_the_main_screen(string line)
        {
            Start();
            Assert.Contains("=== SCRAP BANK ===\nScrap Money : $0\n\n=== SELL MONEY ===", Enter(line));
        }

        [Fact]
        public void Balance_is_loaded_from_the_save_and_shows_the_recovery_lock()
        {
            Start();
            // The balance is written straight to the save and ResetLocal drops the in-memory copy,
            // so the screen must read the $750 back from the save.
            ES3.Save<long>(SaveStore.BalanceKey, 750L, "SaveFile1");
            BankState.ResetLocal();
            Assert.Contains("Scrap Money : $750", Enter("scrapmoney"));
            // Setting RecoveryRequired adds the status line directly under the balance.
            BankState.RecoveryRequired = true;
            Assert.Contains("Scrap Money : $750\nSTATUS : RECOVERY REQUIRED", Enter("bank balance"));
        }

        /// <summary>
        /// A Key joins the default ship; its blacklist entry keeps it aboard while the other three
        /// items, worth $145, are stored. Run again, the command finds nothing and counts the
        /// blacklisted Key left.
        /// </summary>
        [Theory]
        [InlineData("scrap all")]
        [InlineData("scrapstore")]
        [InlineData("bank store")]
        [InlineData("ship scrap all")]
        public void Store_all_keeps_the_blacklist_and_adds_the_rest(string line)
        {
            Start(Ship + "Key, 5\n");
            Assert.Contains("STORE STARTED\nItems: 3\nValue: $145", Enter(line));
            Assert.Equal(new[] { "Key" }, ShipNames());
            Assert.Equal(145, BankState.Balance);
            Assert.Contains("[HUD tip] ScrapBank: STORE COMPLETE / Items: 3 / Added: $145", Output.ToString());
            Assert.Contains("SCRAP ALL found no items to convert.\nBlacklisted items left in ship: 1", Enter(line));
        }

        [Fact]
        public void Store_despawns_DespawnBatchSize_items_a_frame()
        {
            // With a batch of 2, two items go in the command's frame and the last in the next. The
            // balance stays 0 until the whole store ends, then becomes 145.
            Start(config: new[] { "[Storage]", "DespawnBatchSize = 2" });
            Enter("scrap all");
            Assert.Single(ShipScrap());
            Assert.Equal(0, BankState.Balance);
            Frames(1);
            Assert.Empty(ShipScrap());
            Assert.Equal(145, BankState.Balance);
        }

        [Fact]
        public void Store_amount_stores_the_best_set_at_or_under_it()
        {
            // The best set at or under 100 is the Flask and the Large axle, exactly 100. No single
            // item is worth $30 or less, so SCRAP 30 is refused.
            Start();
            Enter("scrap 100");
            Assert.Equal(new[] { "Bottles" }, ShipNames());
            Assert.Equal(100, BankState.Balance);
            Assert.Contains("No scrap combination at or below $30.", Enter("scrap 30"));
        }

        [Fact]
        public void Ship_scrap_list_groups_by_name_ten_groups_a_page()
        {
            // Two bells plus ten items make 11 groups: page 1 holds the bell group and Items 01 to
            // 09, and page 2 holds Item 10. The total is 98 + (101 + … + 110) = 98 + 1,055 =
            // 1,153.
            string ship = "Brass bell, 47\nBrass bell, 51\n";
            for (int i = 1; i <= 10; i++)
                ship += $"Item {i:00}, {100 + i}\n";
            Start(ship);

            string page1 = Enter("scrap list");
            Assert.Contains("=== SHIP SCRAP 1/2 ===\nItems: 12   Types: 11   Value: $1,153", page1);
            Assert.Contains(" 1. Brass bell x2          $98", page1);
            Assert.Contains("10. Item 09                $109", page1);
            Assert.Contains("=== SHIP SCRAP 2/2 ===", Enter("ship scrap list 2"));
            Assert.Contains(" 1. Item 10                $110", Terminal.screenText.text);

            // A page past the last shows the last, and its rows are the ones picked.
            Assert.Contains("=== SHIP SCRAP 2/2 ===", Enter("scrap list 9"));
            Assert.Contains("Item / 아이템 : Item 10", Enter("1"));
        }

        [Fact]
        public void A_row_opens_the_menu_and_ALL_stores_the_group()
        {
            Start("Brass bell, 47\nBrass bell, 51\nFlask, 40\n");
            Enter("scrap list");
            // Row 2 here is the bell group; ALL stores both and shows the result over a redrawn
            // list where the Flask is now row 1.
            string menu = Enter("2");
            Assert.Contains("Item / 아이템 : Brass bell x2\nTotal / 전체가격 : $98", menu);
            string screen = Enter("all");
            Assert.Contains("STORED: 2 item(s)  +$98\nScrap Money: $98", screen);
            Assert.Contains(" 1. Flask", screen);
            Assert.Equal(new[] { "Flask" }, ShipNames());
        }

        [Fact]
        public void ONE_on_a_group_opens_the_price_picker_and_stores_the_chosen_item()
        {
            Start("Brass bell, 51\nBrass bell, 47\nFlask, 40\n");
            Enter("scrap list");
            Enter("2");
            // The picker lists the bells by price, $47 then $51, though the ship holds them the
            // other way round.
            string picker = Enter("one");
            Assert.Contains(" 1. Brass bell           $47\n 2. Brass bell           $51", picker);
            // 0 leaves the picker for the SCRAP SELECT screen, where ONE reopens it; row 2 then
            // stores the $51 bell and leaves the $47 one.
            Assert.Contains("=== SCRAP SELECT", Enter("0"));
            Enter("one");
            Assert.Contains("STORED: 1 item(s)  +$51", Enter("2"));
            Assert.Equal(47, Assert.Single(ShipScrap(), g => g.itemProperties.itemName == "Brass bell").scrapValue);
        }

        [Fact]
        public void ONE_on_a_single_item_stores_it_and_CANCEL_goes_back_to_the_list()
        {
            Start();
            Enter("scrap list");
            // SCRAP #1 and SCRAP ITEM 1 open row 1's menu. CANCEL returns to the list, and ONE on
            // a single item stores it at once without a picker.
            Assert.Contains("Item / 아이템 : Flask", Enter("scrap #1"));
            Assert.Contains("=== SHIP SCRAP 1/1 ===", Enter("cancel"));
            Enter("scrap item 1");
            Assert.Contains("STORED: 1 item(s)  +$40", Enter("one"));
            Assert.DoesNotContain("Flask", ShipNames());
        }

        [Fact]
        public void A_store_that_ends_in_a_later_frame_shows_the_result_and_the_list()
        {
            Start("Brass bell, 47\nBrass bell, 51\nFlask, 40\n", config: new[] { "[Storage]", "DespawnBatchSize = 1" });
            Enter("scrap list");
            Enter("2");
            // With a batch of 1, ALL first shows STORE STARTED with one bell still aboard. After
            // two frames the result and the redrawn list replace the screen.
            Assert.Contains("STORE STARTED\n#2 Brass bell (ALL x2)", Enter("all"));
            Assert.Single(ShipScrap(), g => g.itemProperties.itemName == "Brass bell");
            Frames(2);
            Assert.StartsWith("STORED: 2 item(s)  +$98\nScrap Money: $98\n\n=== SHIP SCRAP 1/1 ===", Terminal.screenText.text);
        }

        [Fact]
        public void Sell_at_the_company_pays_credits_and_quota_with_the_popup_and_sounds()
        {
            // EnableSellAlias lets the bare word sell reach the bank; the balance is loaded from
            // the save through ResetLocal.
            Start(moon: Company, rate: 0.3f, config: new[] { "[Terminal]", "EnableSellAlias = true" });
            ES3.Save<long>(SaveStore.BalanceKey, 1000L, "SaveFile1");
            BankState.ResetLocal();

            // Truncated toward zero: $101 at 30% pays $30 and takes all $101.
            Assert.Contains("SALE COMPLETE\nBank used: $101\nRate: 30%\nReceived: $30\nBalance: $899", Enter("sell 101"));
            // Credits go from the starting 60 to 90, and the $30 also counts toward the quota.
            Assert.Equal(90, Terminal.groupCredits);
            Assert.Equal(30, TimeOfDay.Instance.quotaFulfilled);
            Assert.Contains("[HUD popup] Paid $30", Output.ToString());
            // The sale's sounds play over later frames, so frames are advanced until the finishing
            // sound is logged or five seconds pass.
            Stopwatch clock = Stopwatch.StartNew();
            while (!Output.ToString().Contains("[Sound] FinishAddingToTotal") && clock.Elapsed.TotalSeconds < 5)
            {
                Frames(1);
                Thread.Sleep(10);
            }
            Assert.Contains("[Sound] AddToScrapTotal", Output.ToString());
            Assert.Contains("[Sound] FinishAddingToTotal", Output.ToString());

            // QUOTA sells what the rest of the quota needs, rounded up: $100 at 30% takes $334.
            Assert.Contains("Bank used: $334\nRate: 30%\nReceived: $100\nBalance: $565", Enter("bank sell quota"));
            // With the quota met, QUOTA is refused instead of selling $0 worth.
            Assert.Contains("Quota is already fulfilled.", Enter("scrapsell quota"));
            // ALL uses the remaining $565: 565 × 0.3 = 169.5, truncated to $169.
            Assert.Contains("Received: $169\nBalance: $0", Enter("banksell all"));
            Assert.Contains("Scrap Money is $0.", Enter("sell all"));
        }

        [Fact]
        public void Sell_is_refused_away_from_the_company_and_on_a_zero_payout()
        {
            Start();
            ES3.Save<long>(SaveStore.BalanceKey, 1000L, "SaveFile1");
            Assert.Contains("SELL is only available at The Company.", Enter("banksell all"));

            // The second start continues the save and loads its $1,000.
            Start(moon: Company, rate: 0.001f);
            // At 0.1% a $100 sale comes to 0.1, truncated to 0, so it is refused and credits stay
            // 60; the rate shows as 0%.
            Assert.Contains("Current Company rate (0%) would pay $0.", Enter("banksell 100"));
            Assert.Equal(60, Terminal.groupCredits);
        }

        [Fact]
        public void Bare_sell_is_left_to_the_game_unless_EnableSellAlias_is_on()
        {
            Start(moon: Company);
            ES3.Save<long>(SaveStore.BalanceKey, 100L, "SaveFile1");
            BankState.ResetLocal();
            // Without the alias, bare sell falls to the game's own parser, which does not know it.
            // scrapsell still sells.
            Assert.Contains("[The terminal does not know that word.]", Enter("sell all"));
            Assert.Equal(60, Terminal.groupCredits);
            Assert.Contains("SALE COMPLETE", Enter("scrapsell all"));
        }
    }
}
