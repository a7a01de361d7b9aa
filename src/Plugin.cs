/*
 * Entry point of the plugin. On load it publishes itself and its logger through static fields,
 * binds the configuration, and then applies every Harmony patch in the assembly under the plugin's
 * GUID.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using Object = UnityEngine.Object;

namespace ELNEVEX.ScrapBank
{
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    [BepInDependency("TerminalFormatter", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Config is bound before PatchAll, so patched code that reads ScrapBankConfig entries
            // finds them already set.
            ScrapBankConfig.Bind(Config);

            _harmony = new Harmony(PluginInfo.PLUGIN_GUID);
            _harmony.PatchAll();

            Log.LogInfo($"{PluginInfo.PLUGIN_NAME} v{PluginInfo.PLUGIN_VERSION} loaded.");
        }
    }
}
