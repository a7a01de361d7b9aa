/*
 * Gives each xUnit test one host game. The constructor sends console output into Output, and Start
 * clears the plug-in's static state and patches through Prepare, writes the ship and config files
 * into a temp folder, and starts the host there through ExampleGame. Tests then type with Enter
 * and step with Frames, and Dispose restores the console, resets the engine loop and deletes the
 * folder.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using ELNEVEX.ScrapBank;
using HarmonyLib;
using ScrapBankExample;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScrapBank.Tests
{
    /// <summary>
    /// One game a test, started as the example starts it, in a folder of its own; what the HUD and
    /// the speakers print is kept in Output.
    /// </summary>
    public abstract class TestGame : IDisposable
    {
        /// <summary>
        /// Each line is "name, value" with no third field, so every item is spawned as scrap and
        /// not held.
        /// </summary>
        protected const string Ship = "Large axle, 60\nBottles, 45\nFlask, 40\n";
        /// <summary>
        /// Format "N" gives 32 hex digits with no dashes, so each test object gets a folder of its
        /// own for its save, config and ship files.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "scrapbank-" + Guid.NewGuid().ToString("N"));
        protected readonly StringWriter Output = new StringWriter();
        protected Terminal Terminal;
        private readonly TextWriter _console = Console.Out;

        protected TestGame()
        {
            Console.SetOut(Output);
        }

        /// <summary>Starts the host; config lines ("[Section]", "Key = value") are written to the .cfg
        /// first.</summary>
        protected Terminal Start(string ship = Ship, string moon = null, float rate = 1f, params string[] config)
        {
            Terminal = ExampleGame.StartHost(Folder, Prepare(ship, config), moon, rate);
            return Terminal;
        }

        /// <summary>Clears what the last game left in the plug-in's static state and writes the ship
        /// and config files; returns the ship file.</summary>
        protected string Prepare(string ship, string[] config)
        {
            // Removes the patches left under the plug-in's id by an earlier game in this process.
            new Harmony("tests").UnpatchAll(PluginInfo.PLUGIN_GUID);
            foreach (Type type in new[] { typeof(TerminalPatch), typeof(ScrapBankManager), typeof(BankState) })
            {
                // Constants and readonly fields are skipped; lists are emptied in place and
                // value-type fields set to their default, while other reference fields keep their
                // value.
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic).Where(f => !f.IsLiteral && !f.IsInitOnly))
                {
                    if (field.GetValue(null) is IList list)
                        list.Clear();
                    else if (field.FieldType.IsValueType)
                        field.SetValue(null, Activator.CreateInstance(field.FieldType));
                }
            }
            BankState.ResetLocal();
            // The loop above set this int field to 0; it is put back to 1.
            typeof(TerminalPatch).GetField("_activeListPage", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 1);

            Directory.CreateDirectory(Path.Combine(Folder, "config"));
            if (config.Length > 0)
                File.WriteAllLines(Path.Combine(Folder, "config", PluginInfo.PLUGIN_GUID + ".cfg"), config);
            string shipFile = Path.Combine(Folder, "ship.txt");
            File.WriteAllText(shipFile, ship);
            return shipFile;
        }

        protected string Enter(string line)
        {
            ExampleGame.Enter(Terminal, line);
            return Terminal.screenText.text;
        }

        protected static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
                EngineLoop.Step();
        }

        /// <summary>
        /// Only IsSpawned is checked, so spawned items outside the ship room count too; ShipNames
        /// sorts the names so tests need not rely on spawn order.
        /// </summary>
        protected static GrabbableObject[] ShipScrap() =>
            UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(g => g.NetworkObject.IsSpawned).ToArray();

        protected static string[] ShipNames() => ShipScrap().Select(g => g.itemProperties.itemName).OrderBy(n => n).ToArray();

        public virtual void Dispose()
        {
            // The console goes back first; an IOException from the delete is swallowed, leaving
            // the folder in the temp directory.
            Console.SetOut(_console);
            EngineLoop.Reset();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
