/*
 * Runs the example game as a client in this process and its host as a second dotnet process joined
 * over loopback, then checks that bank, store, list and sell commands typed on the client are
 * carried out by the host and their results come back. Join picks a free port, starts the host
 * with the ship and settings, starts the client on that port, and waits until the client sees the
 * host's scrap. Lines reach the host through its standard input, and its printed output is
 * gathered for checks. WaitFor drives the client's frames, because the client handles network data
 * only inside a frame. Dispose kills the host process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ELNEVEX.ScrapBank;
using HarmonyLib;
using ScrapBankExample;
using UnityEngine;
using Xunit;

namespace ScrapBank.Tests
{
    /// <summary>A client's terminal in this process, with the host as a second process of the
    /// example, joined over loopback.</summary>
    public class ClientTests : TestGame
    {
        /// <summary>
        /// Moon name passed when a sale must be possible; a host on another moon refuses a sale.
        /// </summary>
        private const string Company = "71 Gordion";
        private Process _host;
        private int _port;
        private readonly StringBuilder _hostOutput = new StringBuilder();

        /// <summary>Starts the host example on a free port with the ship file and settings, and
        /// joins it as a client.</summary>
        private void Join(string hostMoon, string clientMoon, params string[] hostConfig)
        {
            string ship = Prepare(Ship, hostConfig);
            // Binding to port 0 lets the system choose a free port, and the listener is stopped at
            // once so the host process can bind the same number.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // The host saves in Folder and the client in its own subfolder, so the two processes
            // keep separate save files.
            string args = $"\"{typeof(ExampleGame).Assembly.Location}\" --save \"{Folder}\" --ship \"{ship}\" --host {port}";
            if (hostMoon != null)
                args += $" --moon \"{hostMoon}\"";
            _host = new Process
            {
                StartInfo = new ProcessStartInfo("dotnet", args)
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                }
            };
            // Output events arrive on another thread, so both this handler and HostOutput lock the
            // builder.
            _host.OutputDataReceived += (sender, e) => { lock (_hostOutput) _hostOutput.AppendLine(e.Data); };
            // Standard error is read and thrown away so that a full pipe cannot stall the host.
            _host.ErrorDataReceived += (sender, e) => { };
            _host.Start();
            _host.BeginOutputReadLine();
            _host.BeginErrorReadLine();

            Terminal = ExampleGame.StartClient(Path.Combine(Folder, "client"), clientMoon, 1f, (ushort)port);
            // The host sends every spawned object to a client when it connects, so seeing three
            // scrap items means the join is complete.
            WaitFor(() => ShipScrap().Length == 3);
        }

        private void Host(string line) => _host.StandardInput.WriteLine(line);

        private string HostOutput()
        {
            lock (_hostOutput)
                return _hostOutput.ToString();
        }

        /// <summary>Runs the client's frames until the condition holds, for ten seconds at most.</summary>
        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed.TotalSeconds < 10, "timed out");
                // The client reads what the host sent only inside Update, so waiting must step
                // frames; the sleep leaves the host process time to answer.
                Frames(1);
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void Bank_on_a_client_asks_the_host_and_shows_its_balance()
        {
            Join(null, null);
            Host("scrap 100");
            Host("bank");
            SpinWait.SpinUntil(() => HostOutput().Contains("Scrap Money : $100"), 10000);

            // The client shows $0 at first because the host's balance arrives only in a later
            // frame.
            Assert.Contains("Scrap Money : $0", Enter("bank"));
            WaitFor(() => BankState.Balance == 100);
            Assert.Contains("Scrap Money : $100", Enter("scrapmoney"));
        }

        [Fact]
        public void A_client_that_joins_again_asks_the_host_for_the_balance_again()
        {
            Join(null, null);
            Host("scrap 100");
            WaitFor(() => BankState.Balance == 100);
            GameNetworkManager.Instance.Disconnect();
            // The 45 is stored while the client is away, so the balance can reach 145 on the
            // client only if the client asks the host again after rejoining.
            Host("scrap 45");
            SpinWait.SpinUntil(() => HostOutput().Contains("Balance: $145"), 10000);

            new Harmony("tests").UnpatchAll(PluginInfo.PLUGIN_GUID);
            Terminal = ExampleGame.StartClient(Path.Combine(Folder, "client"), null, 1f, (ushort)_port);
            Enter("bank");
            WaitFor(() => BankState.Balance == 145);
        }

        [Fact]
        public void Store_all_on_a_client_is_stored_by_the_host_and_a_result_not_awaited_leaves_the_screen()
        {
            Join(null, null);
            string reply = Enter("scrap all");
            Assert.Contains("Request sent to host.", reply);
            // The three items are worth 40 + 45 + 60 = 145.
            WaitFor(() => Output.ToString().Contains("[HUD tip] ScrapBank: STORE COMPLETE / Items: 3 / Added: $145"));
            Assert.Equal(145, BankState.Balance);
            Assert.Empty(ShipScrap());
            // The result arrives as a HUD tip and leaves the terminal showing the reply to the
            // request.
            Assert.Equal(reply, Terminal.screenText.text);

            // Everything was stored, so the ship is empty and a further store finds nothing.
            Enter("scrap 10");
            WaitFor(() => Output.ToString().Contains("[HUD warning] ScrapBank: No eligible scrap found inside the ship."));
        }

        [Fact]
        public void A_client_picks_from_the_same_list_and_returns_to_it_with_the_host_result()
        {
            Join(null, null);
            Host("scrap list");
            Assert.Contains(" 1. Flask                  $40\n 2. Bottles                $45\n 3. Large axle             $60", Enter("scrap list"));
            SpinWait.SpinUntil(() => HostOutput().Contains(" 3. Large axle             $60"), 10000);
            Assert.Contains(" 1. Flask                  $40\n 2. Bottles                $45\n 3. Large axle             $60", HostOutput());

            Enter("2");
            Assert.Contains("STORE REQUEST SENT\n#2 Bottles (ALL x1)", Enter("all"));
            WaitFor(() => Terminal.screenText.text.StartsWith("STORED: 1 item(s)  +$45\nScrap Money: $45"));
            Assert.DoesNotContain("Bottles", Terminal.screenText.text);
        }

        [Fact]
        public void A_client_pick_refused_while_the_host_stores_comes_back_with_the_list()
        {
            // With one item despawned per batch, the host's store-all takes several steps, so the
            // pick of item 3 arrives while it is still running.
            Join(null, null, "[Storage]", "DespawnBatchSize = 1");
            Enter("scrap all");
            Enter("scrap list");
            Enter("3");
            Enter("all");
            WaitFor(() => Terminal.screenText.text.StartsWith("ScrapBank is already processing another transaction.\n\n=== SHIP SCRAP"));
            WaitFor(() => BankState.Balance == 145);
            Assert.StartsWith("ScrapBank is already processing another transaction.", Terminal.screenText.text);
        }

        [Fact]
        public void Sell_on_a_client_is_made_by_the_host_and_the_world_state_reaches_the_client()
        {
            Join(Company, Company);
            Enter("scrap all");
            WaitFor(() => BankState.Balance == 145);

            Assert.Contains("Sale request sent to host.", Enter("banksell 100"));
            WaitFor(() => Output.ToString().Contains("[HUD tip] ScrapBank: SALE COMPLETE / Bank used: $100"));
            // Credits start at 60 (as the refusal test shows), and 60 + 100 = 160, leaving 145 −
            // 100 = 45 in the bank.
            Assert.Equal(160, Terminal.groupCredits);
            Assert.Equal(100, TimeOfDay.Instance.quotaFulfilled);
            Assert.Equal(45, BankState.Balance);
            Assert.Contains("[HUD popup] Paid $100", Output.ToString());
        }

        [Fact]
        public void A_sale_the_host_refuses_comes_back_as_a_warning()
        {
            Join(null, Company);
            Enter("banksell all");
            WaitFor(() => Output.ToString().Contains("[HUD warning] ScrapBank: SELL is only available at The Company."));
            // A refused sale leaves the credits at their starting 60.
            Assert.Equal(60, Terminal.groupCredits);
        }

        public override void Dispose()
        {
            try
            {
                // Kill(true) also ends the host's child processes; it throws
                // InvalidOperationException if no process is running.
                _host?.Kill(true);
            }
            catch (InvalidOperationException)
            {
            }
            base.Dispose();
        }
    }
}
