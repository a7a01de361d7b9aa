/*
 * Checks the rules the terminal jobs stand on: how cfg values are read, which scrap is eligible or
 * excluded, how names match, how an amount picks items, how the list, menu and picker refuse bad
 * input, and where the help page gets its bank entry. Each test starts with a custom ship, given
 * as lines of name, value and an optional held or tool flag, plus cfg lines. It then types into
 * the terminal and checks the remaining ship names, the balance or the screen text.
 */
using System.IO;
using System.Linq;
using ELNEVEX.ScrapBank;
using UnityEngine;
using Xunit;

namespace ScrapBank.Tests
{
    /// <summary>The rules the terminal jobs rest on: settings, names, eligibility, amount
    /// selection, menus and the help insertion.</summary>
    public class RuleTests : TestGame
    {
        [Fact]
        public void An_empty_blacklist_is_replaced_by_the_default()
        {
            // A blank ScrapAllBlacklist reads back as the default list, so a blank entry does not
            // empty the blacklist.
            Start(config: new[] { "[Storage]", "ScrapAllBlacklist = " });
            Assert.Equal("Key, Gift, Kitchen knife, Shotgun, Whoopie cushion", ScrapBankConfig.ScrapAllBlacklist.Value);
        }

        [Fact]
        public void Excluded_names_are_never_stored_or_listed()
        {
            // Excluded names match regardless of case and surrounding spaces, so the Flask and
            // Bottles stay aboard and only the $60 Large axle is stored.
            Start(config: new[] { "[Storage]", "ExcludedItemNames = flask , BOTTLES" });
            Assert.DoesNotContain("Flask", Enter("scrap list"));
            Enter("scrap all");
            Assert.Equal(new[] { "Bottles", "Flask" }, ShipNames());
            Assert.Equal(60, BankState.Balance);
        }

        [Fact]
        public void Blacklist_names_match_without_case_or_punctuation_and_gift_matches_the_gift_box()
        {
            // gift matches Gift box and KITCHEN-knife matches Kitchen knife, so both stay through
            // SCRAP ALL while the Flask is stored.
            Start("Gift box, 10\nKitchen knife, 35\nFlask, 40\n", config: new[] { "[Storage]", "ScrapAllBlacklist = gift, KITCHEN-knife" });
            Enter("scrap all");
            Assert.Equal(new[] { "Gift box", "Kitchen knife" }, ShipNames());
            // The blacklist is for SCRAP ALL alone.
            Enter("scrap 35");
            Assert.Equal(new[] { "Gift box" }, ShipNames());
        }

        /// <summary>
        /// In all three cases the tool Shovel and the Lost bolt outside the ship room stay, and the
        /// $40 Flask is stored. The held Gold bar and the $0 Rusty can are stored only under their
        /// own setting.
        /// </summary>
        [Theory]
        [InlineData("", "Flask")]
        [InlineData("AllowHeldScrap = true", "Flask,Gold bar")]
        [InlineData("IncludeZeroValueScrap = true", "Flask,Rusty can")]
        public void Held_and_zero_value_scrap_are_eligible_only_when_their_setting_allows(string setting, string stored)
        {
            Start("Flask, 40\nGold bar, 150, held\nRusty can, 0\nShovel, 30, tool\nLost bolt, 20\n", config: new[] { "[Storage]", setting });
            ShipScrap().Single(g => g.itemProperties.itemName == "Lost bolt").isInShipRoom = false;
            Enter("scrap all");
            string[] all = { "Flask", "Gold bar", "Lost bolt", "Rusty can", "Shovel" };
            Assert.Equal(all.Except(stored.Split(',')), ShipNames());
        }

        [Theory]
        [InlineData("True", true)]
        [InlineData("False", false)]
        public void BackupBeforeStore_copies_the_save_before_a_store(string setting, bool backup)
        {
            // The backup is checked as SaveFile1.bac in the save folder.
            Start(config: new[] { "[Safety]", "BackupBeforeStore = " + setting });
            Enter("scrap all");
            Assert.Equal(backup, File.Exists(Path.Combine(Folder, "SaveFile1.bac")));
        }

        [Fact]
        public void Past_the_exact_search_bounds_the_largest_items_that_fit_are_taken()
        {
            // Storing 60000 from 40000, 30000 and 30000 takes the Gold bar alone, not the two
            // bells that sum exactly. An amount above the total then takes everything, for 100000.
            Start("Gold bar, 40000\nBrass bell, 30000\nBrass bell, 30000\n");
            Enter("scrap 60000");
            Assert.Equal(40000, BankState.Balance);
            Enter("scrap 999999");
            Assert.Empty(ShipScrap());
            Assert.Equal(100000, BankState.Balance);
        }

        [Fact]
        public void Row_numbers_outside_the_page_and_unknown_groups_are_refused()
        {
            Start();
            Enter("scrap list");
            // Rows run ten to a page, so 11 is refused; 5 lies within that range but this ship has
            // fewer groups; page 0 gets the usage line.
            Assert.Contains("Choose 1-10, or use SCRAP LIST <page>.", Enter("11"));
            Assert.Contains("Item group #5 was not found.", Enter("5"));
            Assert.Contains("Use: SCRAP LIST <page>", Enter("scrap list 0"));
        }

        [Fact]
        public void The_picker_swallows_other_words_and_refuses_a_number_out_of_range()
        {
            Start("Brass bell, 51\nBrass bell, 47\n");
            Enter("scrap list");
            Enter("1");
            Enter("one");
            // While the picker is open a game word like moons is answered with the picker's range,
            // as is 3 past the two bells, and nothing is stored.
            Assert.Contains("Choose 1-2, or 0 / 취소 to go back.", Enter("moons"));
            Assert.Contains("Choose 1-2, or 0 / 취소 to go back.", Enter("3"));
            Assert.Equal(2, ShipScrap().Length);
        }

        [Fact]
        public void A_group_gone_since_the_list_was_drawn_is_reported_with_the_list()
        {
            Start("Brass bell, 51\nBrass bell, 47\nFlask, 40\n");
            Enter("scrap list");
            Enter("2");
            foreach (GrabbableObject bell in ShipScrap().Where(g => g.itemProperties.itemName == "Brass bell"))
                bell.NetworkObject.Despawn();
            // Both bells are despawned after their group was opened, so ONE reports the group gone
            // and redraws the list, now a single page.
            Assert.Contains("That scrap group is no longer available.\n\n=== SHIP SCRAP 1/1 ===", Enter("one"));
        }

        /// <summary>
        /// The pages differ in line endings and in what follows OTHER's text. In each the &gt;BANK
        /// line lands after that text and ends in \n, even in a \r\n page.
        /// </summary>
        [Theory]
        [InlineData(">MOONS\r\n\r\n>STORE\r\n\r\n>BESTIARY\r\n\r\n>OTHER\r\nx\r\n\r\n>END", ">OTHER\r\nx\r\n\r\n>BANK\n")]
        [InlineData(">MOONS >STORE >BESTIARY\n>OTHER\nx\ny", ">OTHER\nx\n>BANK\n")]
        [InlineData(">MOONS >STORE >BESTIARY\n>OTHER\nx", ">OTHER\nx\n>BANK\n")]
        public void The_bank_entry_goes_after_the_other_section_in_any_line_ending(string page, string expected)
        {
            Start();
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = page;
            Terminal.LoadNewNode(node);
            Assert.Contains(expected, node.displayText);
        }

        [Fact]
        public void Pages_other_than_the_main_help_are_left_alone()
        {
            Start();
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            // This page has >MOONS and >OTHER but lacks >STORE and >BESTIARY, so it is not treated
            // as the main help and comes back unchanged.
            node.displayText = ">MOONS\n\n>OTHER\n\n";
            Terminal.LoadNewNode(node);
            Assert.Equal(">MOONS\n\n>OTHER\n\n", node.displayText);
        }
    }
}
