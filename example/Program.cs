// The start: does the loader's part (creates the Plugin as the loader does) and the player's (types
// lines into the ship terminal and prints the screen), on the stand-in game in stubs/.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx;
using ELNEVEX.ScrapBank;
using Unity.Netcode;
using UnityEngine;

namespace ScrapBankExample
{
    public static class ExampleGame
    {
        /// <summary>
        /// Makes the game's scene as host on the save kept in saveFolder, with the loader's plug-in,
        /// landed on the moon when one is named (in orbit at Quarry otherwise), and runs the
        /// first frame, where the round reads the save. A save with no ship yet gets the ship's scrap
        /// from shipFile. With a port, clients can join on it.
        /// </summary>
        public static Terminal StartHost(string saveFolder, string shipFile, string moon, float companyBuyingRate, ushort port = 0)
        {
            return StartGame(saveFolder, shipFile, moon, companyBuyingRate, port, false);
        }

        /// <summary>Joins the host on the port as a client; the folder holds the client's settings.</summary>
        public static Terminal StartClient(string folder, string moon, float companyBuyingRate, ushort port)
        {
            return StartGame(folder, null, moon, companyBuyingRate, port, true);
        }

        private static Terminal StartGame(string saveFolder, string shipFile, string moon, float companyBuyingRate, ushort port, bool client)
        {
            EngineLoop.Reset();
            Directory.CreateDirectory(saveFolder);
            Application.persistentDataPath = saveFolder;
            Paths.ConfigPath = Path.Combine(saveFolder, "config");

            NetworkManager network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            network.Port = port;
            GameNetworkManager game = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            // The loader's part: a GameObject of its own, with the plug-in added to it.
            new GameObject("BepInEx_Manager").AddComponent(typeof(Plugin));
            if (client)
            {
                if (!network.StartClient())
                    throw new IOException("No host answered on port " + port + ".");
            }
            else
            {
                game.StartHost();
            }

            GameObject systems = new GameObject("Systems");
            StartOfRound round = systems.AddComponent<StartOfRound>();
            round.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
            round.currentLevel.PlanetName = moon ?? "12 Quarry";
            round.inShipPhase = moon == null;
            round.companyBuyingRate = companyBuyingRate;
            systems.AddComponent<TimeOfDay>();
            systems.AddComponent<HUDManager>();
            Terminal terminal = new GameObject("Terminal").AddComponent<Terminal>();

            bool newShip = !client && !ES3.KeyExists("ShipItemNames", game.currentSaveFileName);
            foreach (string raw in newShip ? File.ReadAllLines(shipFile) : new string[0])
            {
                string[] fields = raw.Split(',');
                if (raw.TrimStart().StartsWith("#") || fields.Length < 2)
                    continue;
                string mark = fields.Length > 2 ? fields[2].Trim().ToLowerInvariant() : string.Empty;
                GrabbableObject item = round.SpawnShipItem(fields[0].Trim(), int.Parse(fields[1].Trim(), CultureInfo.InvariantCulture), mark != "tool");
                item.isHeld = mark == "held";
            }

            EngineLoop.Step();
            return terminal;
        }

        /// <summary>The host's actions: !route MOON, !lever, !leave (the game saves), !save, !quit
        /// (leave the game; true to end), !fired. Any other line is typed into the terminal.</summary>
        public static bool Act(Terminal terminal, string line)
        {
            StartOfRound round = StartOfRound.Instance;
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            switch (words[0].ToLowerInvariant())
            {
                case "!route":
                    round.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
                    round.currentLevel.PlanetName = words.Length > 1 ? words[1] : "71 Gordion";
                    break;
                case "!lever": round.StartGame(); break;
                case "!leave": round.ShipHasLeft(); break;
                case "!save": GameNetworkManager.Instance.SaveGame(); break;
                case "!quit":
                    GameNetworkManager.Instance.Disconnect();
                    return true;
                case "!fired":
                    round.ResetShip();
                    GameNetworkManager.Instance.ResetSavedGameValues();
                    break;
                default:
                    Enter(terminal, line);
                    break;
            }
            return false;
        }

        /// <summary>The player types the line and presses ENTER.</summary>
        public static void Enter(Terminal terminal, string line)
        {
            terminal.Type(line);
            terminal.OnSubmit();
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            string save = "save";
            string ship = Path.Combine(AppContext.BaseDirectory, "ship.txt");
            string moon = null;
            float rate = 1f;
            ushort port = 0;
            bool client = false;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--save": save = args[i + 1]; break;
                    case "--ship": ship = args[i + 1]; break;
                    case "--moon": moon = args[i + 1]; break;
                    case "--rate": rate = float.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                    case "--host": port = ushort.Parse(args[i + 1]); break;
                    case "--client": port = ushort.Parse(args[i + 1]); client = true; break;
                    default:
                        Console.Error.WriteLine("Use: [--save DIR] [--ship FILE] [--moon NAME] [--rate 0.0-1.0] [--host PORT | --client PORT]");
                        return 2;
                }
            }

            Terminal terminal = client
                ? ExampleGame.StartClient(save, moon, rate, port)
                : ExampleGame.StartHost(save, ship, moon, rate, port);

            // Lines are read on their own thread so the frames run while the player is typing.
            BlockingCollection<string> input = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    input.Add(line);
                input.CompleteAdding();
            }) { IsBackground = true }.Start();

            string shown = null;
            Stopwatch sinceInput = Stopwatch.StartNew();
            while (!input.IsCompleted || sinceInput.Elapsed.TotalSeconds < 1.5)
            {
                if (input.TryTake(out string line, 16))
                {
                    Console.WriteLine("> " + line);
                    if (ExampleGame.Act(terminal, line))
                        return 0;
                    sinceInput.Restart();
                }

                EngineLoop.Step();
                if (terminal.screenText.text != shown)
                {
                    shown = terminal.screenText.text;
                    Console.WriteLine(shown.TrimEnd('\n') + "\n" + new string('-', 40));
                }
            }

            return 0;
        }
    }
}
