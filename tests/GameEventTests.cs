/*
 * Drives the patched game's save, load, disconnect, lever, departure and reset calls, and checks
 * the bank balance, its ES3 keys and the rollback and commit files kept beside the save. Most
 * tests save once so a baseline exists. They then change the bank through terminal lines or direct
 * SaveStore calls, and check what a later save, reset or Start does with that state. A second
 * Start continues the same save, which is how interrupted stores and sales meet the load-time
 * recovery. Frames lets recovery work that finishes in later frames run before the asserts.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using ELNEVEX.ScrapBank;
using Xunit;

namespace ScrapBank.Tests
{
    /// <summary>The game's load, save, disconnect, lever, departure and reset, through the patched
    /// game methods.</summary>
    public class GameEventTests : TestGame
    {
        /// <summary>
        /// Save name used by every ES3 call here; the bank's side files are named after it with a
        /// .scrapbank suffix.
        /// </summary>
        private const string Save = "SaveFile1";

        /// <summary>
        /// The rollback snapshot beside the save. It exists while bank changes are not yet in the
        /// game's save, and it is gone once SaveGame commits them.
        /// </summary>
        private string RollbackFile => Path.Combine(Folder, Save + ".scrapbank.rollback");

        [Fact]
        public void Loading_a_save_loads_Scrap_Money_and_recovers_a_removal_the_save_kept()
        {
            Start();
            GameNetworkManager.Instance.SaveGame();
            // A STORE that removed the Flask, reached the game's save, and never committed.
            Assert.True(SaveStore.TryBeginStore(200L, new[] { SaveStore.MakeItemRecord("Flask", 40) }, out _, out _));
            // Writes the begun store's balance into the save itself, so the save holds $200 while
            // the Flask's $40 is not yet counted.
            ES3.Save(SaveStore.BalanceKey, 200L, Save);
            // Despawning the Flask and saving makes the save agree that the item left the ship. In
            // this case recovery keeps the removal and credits the item's value.
            ShipScrap()[2].NetworkObject.Despawn();
            GameNetworkManager.Instance.SaveGame();

            // The reload first reads the saved $200. Two frames later recovery adds the Flask's
            // $40 for 240, writes 240 to the save and clears the pending record.
            Start();
            Assert.True(BankState.Loaded);
            Assert.Equal(200, BankState.Balance);
            Frames(2);
            Assert.Equal(240, BankState.Balance);
            Assert.Equal(240L, ES3.Load(SaveStore.BalanceKey, Save, 0L));
            Assert.False(SaveStore.TryGetStorePending(out _));
        }

        [Fact]
        public void The_game_save_commits_the_bank_and_an_unsaved_change_is_rolled_back_at_the_next_load()
        {
            Start(moon: "71 Gordion", rate: 0.5f);
            GameNetworkManager.Instance.SaveGame();
            // SCRAP 100 stores the Flask and the Large axle for exactly $100, and the following
            // SaveGame commits that and removes the rollback file.
            Enter("scrap 100");
            GameNetworkManager.Instance.SaveGame();
            Assert.False(File.Exists(RollbackFile));
            Assert.Equal(100L, ES3.Load(SaveStore.BalanceKey, Save, 0L));

            Enter("scrap all");
            // Selling all $145 at 50% pays $72 (72.5 truncated), so credits go from 60 to 132;
            // none of this is in the save yet.
            Enter("banksell 145");
            Assert.Equal(132, Terminal.groupCredits);
            Assert.True(File.Exists(RollbackFile));
            GameNetworkManager.Instance.Disconnect();

            // Disconnecting did not save, so the reload rolls back to the last SaveGame: Bottles
            // return, credits are 60, quota 0 and balance 100, and the snapshot is deleted.
            Start();
            Assert.Equal(new[] { "Bottles" }, ShipNames());
            Assert.Equal(60, Terminal.groupCredits);
            Assert.Equal(0, TimeOfDay.Instance.quotaFulfilled);
            Assert.Equal(100, BankState.Balance);
            Assert.False(File.Exists(RollbackFile));
        }

        [Fact]
        public void Disconnect_with_unsaved_bank_changes_skips_the_game_saves_for_two_seconds()
        {
            Start();
            GameNetworkManager.Instance.SaveGame();
            Enter("scrap 40");
            Terminal.groupCredits = 500;
            GameNetworkManager.Instance.Disconnect();
            // The save still holds the baseline's 60 credits and three ship items, so neither the
            // 500 credits nor the stored Flask reached it.
            Assert.Equal(60, ES3.Load("Credits", Save, 0));
            Assert.Equal(3, ES3.Load("ShipItemNames", Save, new string[0]).Length);
            // AllowDisconnectTimeVanillaSave decides whether the game's disconnect-time save of
            // the given key may run; right after this disconnect it is refused.
            Assert.False(ScrapBankManager.AllowDisconnectTimeVanillaSave("SaveGameValues"));

            // Polls frames until the refusal lifts or five seconds pass. The refusal must hold
            // about two seconds, so ending before 1.9 s fails, and so does running past the 5 s
            // cap.
            Stopwatch clock = Stopwatch.StartNew();
            while (!ScrapBankManager.AllowDisconnectTimeVanillaSave("SaveGameValues") && clock.Elapsed.TotalSeconds < 5)
            {
                Frames(1);
                Thread.Sleep(20);
            }
            Assert.InRange(clock.Elapsed.TotalSeconds, 1.9, 5);
        }

        [Fact]
        public void Disconnect_without_bank_changes_lets_the_game_save()
        {
            // With no bank change since Start, the disconnect lets the game save, and the 500
            // credits reach the file.
            Start();
            Terminal.groupCredits = 500;
            GameNetworkManager.Instance.Disconnect();
            Assert.Equal(500, ES3.Load("Credits", Save, 0));
        }

        [Fact]
        public void The_lever_opens_the_company_sale_window_and_the_departure_closes_it()
        {
            Start();
            // The level already carries the company's name, yet the window stays closed until the
            // lever's StartGame runs.
            StartOfRound.Instance.currentLevel.PlanetName = "71 Gordion";
            Assert.False(ScrapBankManager.IsAtCompany());
            StartOfRound.Instance.StartGame();
            StartOfRound.Instance.inShipPhase = true;
            Assert.True(ScrapBankManager.IsAtCompany());
            StartOfRound.Instance.ShipHasLeft();
            Assert.False(ScrapBankManager.IsAtCompany());

            // Routed away, the window closes even while it was open.
            StartOfRound.Instance.StartGame();
            // Renaming the level closes the window without a departure, so the check also looks at
            // the current planet name.
            StartOfRound.Instance.currentLevel.PlanetName = "12 Quarry";
            Assert.False(ScrapBankManager.IsAtCompany());
        }

        [Fact]
        public void Reset_after_the_crew_is_fired_clears_the_bank()
        {
            Start();
            GameNetworkManager.Instance.SaveGame();
            Enter("scrap 40");
            GameNetworkManager.Instance.SaveGame();
            Enter("scrap all");
            Assert.True(File.Exists(RollbackFile));
            Assert.True(ES3.KeyExists(SaveStore.BalanceKey, Save));

            // ResetShip followed by ResetSavedGameValues removes the balance key and the rollback
            // file, and the bank screen then reads $0.
            StartOfRound.Instance.ResetShip();
            GameNetworkManager.Instance.ResetSavedGameValues();
            Assert.False(ES3.KeyExists(SaveStore.BalanceKey, Save));
            Assert.False(File.Exists(RollbackFile));
            Assert.Contains("Scrap Money : $0", Enter("bank"));
        }

        [Fact]
        public void A_committed_store_at_load_despawns_what_the_save_still_holds_and_saves_the_ship()
        {
            Start();
            GameNetworkManager.Instance.SaveGame();
            // The store is begun and committed but the Flask is never despawned, so the save still
            // lists it beside a banked $40.
            Assert.True(SaveStore.TryBeginStore(0L, new[] { SaveStore.MakeItemRecord("Flask", 40) }, out string tx, out _));
            Assert.True(SaveStore.TryCommitStore(tx, 40L, out _));

            // At load the committed store wins. The Flask is despawned within two frames, the ship
            // is saved with two items and the pending record is cleared.
            Start();
            Frames(2);
            Assert.Equal(new[] { "Bottles", "Large axle" }, ShipNames());
            Assert.Equal(2, ES3.Load("ShipItemNames", Save, new string[0]).Length);
            Assert.Equal(40, BankState.Balance);
            Assert.False(SaveStore.TryGetStorePending(out _));
        }

        [Fact]
        public void An_uncommitted_store_whose_items_are_all_in_the_save_is_cancelled()
        {
            Start();
            GameNetworkManager.Instance.SaveGame();
            // Begun but neither committed nor despawned, so the Flask stays in the save. At load
            // the store is cancelled, leaving three items and a balance of 0.
            Assert.True(SaveStore.TryBeginStore(0L, new[] { SaveStore.MakeItemRecord("Flask", 40) }, out _, out _));

            Start();
            Frames(2);
            Assert.Equal(3, ShipScrap().Length);
            Assert.Equal(0, BankState.Balance);
            Assert.False(SaveStore.TryGetStorePending(out _));
        }

        /// <summary>
        /// Saved credits and quota of 60 and 0 are moved forward to 160 and 100, and 160 and 100
        /// are left as they are. With 999 credits neither fits, so credits stay and
        /// RecoveryRequired locks the bank.
        /// </summary>
        [Theory]
        [InlineData(60, 0, 160, 100, false)]
        [InlineData(160, 100, 160, 100, false)]
        [InlineData(999, 0, 999, 100, true)]
        public void A_committed_sale_at_load_moves_credits_and_quota_forward_or_locks_when_ambiguous(int savedCredits, int savedQuota, int credits, int quota, bool locked)
        {
            Start();
            Terminal.groupCredits = savedCredits;
            TimeOfDay.Instance.quotaFulfilled = savedQuota;
            GameNetworkManager.Instance.SaveGame();
            SalePending sale = new SalePending("7", 500L, 300L, 60, 160, 0, 100, 100);
            Assert.True(SaveStore.TryBeginSale(sale, out _));
            // Only the bank side of the sale is committed; the game's credits and quota remain as
            // saved.
            Assert.True(SaveStore.TryCommitSaleBank(sale, out _));

            // In every case the bank keeps the committed 300, and the credits the recovery settles
            // on are written back to the save.
            Start();
            Frames(2);
            Assert.Equal(credits, Terminal.groupCredits);
            Assert.Equal(quota, TimeOfDay.Instance.quotaFulfilled);
            Assert.Equal(300, BankState.Balance);
            Assert.Equal(locked, BankState.RecoveryRequired);
            Assert.Equal(credits, ES3.Load("Credits", Save, 0));
        }

        [Fact]
        public void An_interrupted_commit_file_is_finished_at_load()
        {
            Start();
            // A snapshot plus an Active commit file with Balance 300 is the state an interrupted
            // commit leaves. The load applies that balance and removes the snapshot.
            Assert.True(SaveStore.TryCreateVanillaRollbackSnapshot(out _));
            ES3.Save("Balance", 300L, Save + ".scrapbank.commit");
            ES3.Save("Active", true, Save + ".scrapbank.commit");

            Start();
            Assert.Equal(300, BankState.Balance);
            Assert.False(File.Exists(RollbackFile));
        }

        [Fact]
        public void A_snapshot_is_never_overwritten_by_a_later_one()
        {
            Start();
            // The first snapshot is taken while the save has no Credits key. The 999 written
            // afterwards must not appear, so the second call leaves the first snapshot untouched.
            Assert.True(SaveStore.TryCreateVanillaRollbackSnapshot(out _));
            ES3.Save("Credits", 999, Save);
            Assert.True(SaveStore.TryCreateVanillaRollbackSnapshot(out _));
            Assert.False(ES3.KeyExists("Credits", Save + ".scrapbank.rollback"));
        }
    }
}
