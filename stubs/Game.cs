// Stand-in for the game's own classes that the plug-in reads and patches, with the game's type and
// member names: the ship terminal and its nodes, scrap items, the round, the quota, the HUD and the
// game's network manager. What the player would see on the HUD is printed. A method that the
// plug-in patches is marked NoInlining so that no caller skips the patch.
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace TMPro
{
    /// <summary>
    /// A plain object with only a text field here; in TextMeshPro, TMP_InputField is a UI component
    /// added to a GameObject, and text is a property on it.
    /// </summary>
    public class TMP_InputField
    {
        public string text = string.Empty;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText = string.Empty;
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
}

public class Terminal : NetworkBehaviour
{
    public TMP_InputField screenText = new TMP_InputField();
    public int textAdded;
    public int groupCredits = 60;

    private TerminalNode helpNode;
    private TerminalNode unknownNode;

    private void Awake()
    {
        helpNode = ScriptableObject.CreateInstance<TerminalNode>();
        helpNode.clearPreviousText = true;
        helpNode.displayText =
            ">MOONS\nList the moons the autopilot can route to.\n\n" +
            ">STORE\nBrowse the ship's catalogue of tools.\n\n" +
            ">BESTIARY\nRead the notes on creatures met so far.\n\n" +
            ">OTHER\nList the other commands.\n\n" +
            ">LOCKER\nSee what is kept in the locker.\n\n";
        unknownNode = ScriptableObject.CreateInstance<TerminalNode>();
        unknownNode.displayText = "[The terminal does not know that word.]\n\n";
    }

    /// <summary>The player's keys: the text goes on the screen after what is shown.</summary>
    public void Type(string text)
    {
        screenText.text += text;
        textAdded += text.Length;
    }

    public void OnSubmit()
    {
        LoadNewNode(ParsePlayerSentence());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private TerminalNode ParsePlayerSentence()
    {
        string all = screenText.text;
        string typed = all.Substring(all.Length - Math.Min(textAdded, all.Length)).Trim();
        return string.Equals(typed, "help", StringComparison.OrdinalIgnoreCase) ? helpNode : unknownNode;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node)
    {
        screenText.text = node.clearPreviousText ? node.displayText : screenText.text + "\n\n" + node.displayText;
        textAdded = 0;
    }
}

public class Item : ScriptableObject
{
    public string itemName = string.Empty;
    public bool isScrap;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isInShipRoom;
    public bool isHeld;
    public bool isPocketed;
    public PlayerControllerB playerHeldBy;

    protected internal override void OnSynchronize(FastBufferWriter writer)
    {
        writer.WriteValueSafe(itemProperties.itemName);
        writer.WriteValueSafe(itemProperties.isScrap);
        writer.WriteValueSafe(scrapValue);
        writer.WriteValueSafe(isInShipRoom);
        writer.WriteValueSafe(isHeld);
    }

    protected internal override void OnSynchronize(FastBufferReader reader)
    {
        itemProperties = ScriptableObject.CreateInstance<Item>();
        reader.ReadValueSafe(out itemProperties.itemName);
        reader.ReadValueSafe(out itemProperties.isScrap);
        reader.ReadValueSafe(out scrapValue);
        reader.ReadValueSafe(out isInShipRoom);
        reader.ReadValueSafe(out isHeld);
    }
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = string.Empty;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public SelectableLevel currentLevel;
    public bool inShipPhase = true;
    public bool travellingToNewLevel;
    public float companyBuyingRate = 0.3f;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>On the host the round reads its save: the credits, the quota and the ship's items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (!NetworkManager.Singleton.IsServer)
            return;
        string file = GameNetworkManager.Instance.currentSaveFileName;
        UnityEngine.Object.FindObjectOfType<Terminal>().groupCredits = ES3.Load("Credits", file, 60);
        TimeOfDay.Instance.quotaFulfilled = ES3.Load("QuotaMet", file, 0);
        TimeOfDay.Instance.profitQuota = ES3.Load("QuotaTarget", file, 130);
        LoadShipGrabbableItems();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadShipGrabbableItems()
    {
        string file = GameNetworkManager.Instance.currentSaveFileName;
        string[] names = ES3.Load("ShipItemNames", file, new string[0]);
        int[] values = ES3.Load("ShipItemValues", file, new int[0]);
        bool[] scrap = ES3.Load("ShipItemScrapFlags", file, new bool[0]);
        for (int i = 0; i < names.Length; i++)
            SpawnShipItem(names[i], values[i], scrap[i]);
    }

    /// <summary>The lever: the ship lands on the current moon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        inShipPhase = false;
    }

    /// <summary>The ship is back in orbit, and the host saves as at the end of a day.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft()
    {
        inShipPhase = true;
        GameNetworkManager.Instance.SaveGame();
    }

    /// <summary>After the crew is fired: an empty ship, a new save's credits and quota.</summary>
    public void ResetShip()
    {
        foreach (GrabbableObject item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            if (item.isInShipRoom && item.NetworkObject.IsSpawned)
                item.NetworkObject.Despawn();
        }
        UnityEngine.Object.FindObjectOfType<Terminal>().groupCredits = 60;
        TimeOfDay.Instance.quotaFulfilled = 0;
        TimeOfDay.Instance.profitQuota = 130;
    }

    /// <summary>Stands in for the game's Instantiate of an item's prefab and its Spawn on the host:
    /// an item on the ship's floor.</summary>
    public GrabbableObject SpawnShipItem(string itemName, int scrapValue, bool isScrap)
    {
        GameObject go = new GameObject(itemName + "(Clone)");
        NetworkObject networkObject = go.AddComponent<NetworkObject>();
        GrabbableObject item = go.AddComponent<GrabbableObject>();
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.itemName = itemName;
        item.itemProperties.isScrap = isScrap;
        item.scrapValue = scrapValue;
        item.isInShipRoom = true;
        networkObject.Spawn();
        return item;
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;

    public int quotaFulfilled;
    public int profitQuota = 130;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>Redraws the ship's quota monitor.</summary>
    public void UpdateProfitQuotaCurrentTime()
    {
        Console.WriteLine($"[Monitor] PROFIT QUOTA: ${quotaFulfilled} / ${profitQuota}");
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;

    public AudioClip addToScrapTotalSFX;
    public AudioClip finishAddingToTotalSFX;
    public AudioClip reachedQuotaSFX;
    public AudioClip globalNotificationSFX;
    public AudioSource UIAudio;

    private void Awake()
    {
        Instance = this;
        UIAudio = gameObject.AddComponent<AudioSource>();
        addToScrapTotalSFX = AudioClip.Create("AddToScrapTotal", 22050, 1, 44100, false);
        finishAddingToTotalSFX = AudioClip.Create("FinishAddingToTotal", 44100, 1, 44100, false);
        reachedQuotaSFX = AudioClip.Create("ReachedQuota", 44100, 1, 44100, false);
        globalNotificationSFX = AudioClip.Create("GlobalNotification", 22050, 1, 44100, false);
    }

    public void DisplayTip(string header, string body, bool warning, bool remember, string key)
    {
        Console.WriteLine($"[HUD {(warning ? "warning" : "tip")}] {header}: {body.Replace("\n", " / ")}");
    }

    public void DisplayCreditsEarning(int earned, GrabbableObject[] sold, int credits)
    {
        Console.WriteLine($"[HUD popup] Paid ${earned} for {sold.Length} item(s). Credits: ${credits}");
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public string currentSaveFileName = "SaveFile1";
    public bool isHostingGame;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>Starts the lobby as host on the chosen save; a new save gets its file at once.</summary>
    public void StartHost()
    {
        NetworkManager.Singleton.StartHost();
        isHostingGame = true;
        if (!ES3.FileExists(currentSaveFileName))
            ES3.Save("SaveVersion", 1, currentSaveFileName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        if (!isHostingGame)
            return;
        SaveGameValues();
        SaveItemsInShip();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveGameValues()
    {
        ES3.Save("Credits", UnityEngine.Object.FindObjectOfType<Terminal>().groupCredits, currentSaveFileName);
        ES3.Save("QuotaMet", TimeOfDay.Instance.quotaFulfilled, currentSaveFileName);
        ES3.Save("QuotaTarget", TimeOfDay.Instance.profitQuota, currentSaveFileName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveItemsInShip()
    {
        GrabbableObject[] items = Array.FindAll(UnityEngine.Object.FindObjectsOfType<GrabbableObject>(), g => g.isInShipRoom && g.NetworkObject.IsSpawned);
        ES3.Save("ShipItemNames", Array.ConvertAll(items, g => g.itemProperties.itemName), currentSaveFileName);
        ES3.Save("ShipItemValues", Array.ConvertAll(items, g => g.scrapValue), currentSaveFileName);
        ES3.Save("ShipItemScrapFlags", Array.ConvertAll(items, g => g.itemProperties.isScrap), currentSaveFileName);
    }

    /// <summary>Leaves the game; a host saves as it leaves.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect()
    {
        SaveGame();
        NetworkManager.Singleton.Shutdown();
        isHostingGame = false;
    }

    /// <summary>Puts the save's credits, quota and ship back to a new save's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSavedGameValues()
    {
        ES3.Save("Credits", 60, currentSaveFileName);
        ES3.Save("QuotaMet", 0, currentSaveFileName);
        ES3.Save("QuotaTarget", 130, currentSaveFileName);
        ES3.DeleteKey("ShipItemNames", currentSaveFileName);
        ES3.DeleteKey("ShipItemValues", currentSaveFileName);
        ES3.DeleteKey("ShipItemScrapFlags", currentSaveFileName);
    }
}
