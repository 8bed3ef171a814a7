/*
 * Stand-in for the game's own types, written from this plugin's calls: the networked managers, the
 * save data and settings, the casino's floors and games, and the native methods that the plugin
 * patches, each doing the plain native thing. Money moves through MoneyManager as the game moves
 * it: a load, a same-day retry and a cancelled game's refund credit cash through AddBalance. Scenes
 * are named as the game names them; their content is whatever the host puts in them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Extensions
{
    /// <summary>
    /// The game's singleton base for networked managers: the last one awakened is the instance.
    /// </summary>
    public class NetworkSingleton<T> : NetworkBehaviour where T : NetworkSingleton<T>
    {
        protected static T _instance;
        public static T Instance { get { return _instance; } }
        protected virtual void Awake() { _instance = (T)this; }
    }
}

public enum GameState { HOME, RUNNING, CUTSCENE }

/// <summary>
/// Normal, 2 and 4 are the kinds of credit a player earns; Cheat and SET_COMMAND are the game's own
/// adjustments.
/// </summary>
public enum ChangeType { SET_COMMAND = 0, Normal = 1, Cheat = 3 }

[Serializable]
public sealed class FloorData
{
    public long requiredQuotaToAccess;
}

public sealed class GameSettings : ScriptableObject
{
    /// <summary>
    /// One entry per story quota, the boss's last.
    /// </summary>
    public long[] quotas = new long[0];
    public List<FloorData> floorData = new List<FloorData>();
    public int daysBeforeQuota;
    public long startingMoney;
    public bool endlessMode;
    public BigNumber GetStartingQuota(double multiplier) { return BigNumber.FromLong(quotas[0]) * multiplier; }
}

[Serializable]
public sealed class SaveGameRules
{
    public bool endlessMode;
    public long startingMoney;
    public static SaveGameRules FromGameSettings(GameSettings settings)
    {
        return new SaveGameRules { endlessMode = settings.endlessMode, startingMoney = settings.startingMoney };
    }
}

[Serializable]
public sealed class SaveData
{
    public string saveName;
    public int seed;
    public SaveGameRules rules;
    public int successfulQuota, currentFloor, daysLeft, daysPassed;
    public long requiredQuotaToNextFloor, tickets;
    public BigNumber money, currentQuota;
    public BigNumber GetMoney() { return money; }
    public BigNumber GetCurrentQuota() { return currentQuota; }

    /// <summary>
    /// A save on its first day, as the game starts one from its settings and rules.
    /// </summary>
    public static SaveData Fresh(string saveName, int seed, SaveGameRules rules, GameSettings settings)
    {
        return new SaveData
        {
            saveName = saveName, seed = seed, rules = rules, daysLeft = settings.daysBeforeQuota,
            requiredQuotaToNextFloor = settings.floorData.Count > 1 ? settings.floorData[1].requiredQuotaToAccess : long.MaxValue,
            money = BigNumber.FromLong(rules.startingMoney), currentQuota = settings.GetStartingQuota(1)
        };
    }
}

public sealed class PlayerProfile : NetworkBehaviour
{
    public ulong steamId;
}

public sealed class MoneyManager : Extensions.NetworkSingleton<MoneyManager>
{
    public BigNumber balance;
    public long ticketBalance;

    public void AddBalance(BigNumber amount, PlayerProfile changer, ChangeType changeType) { balance = balance + amount; }
    /// <summary>
    /// Applies a change that leaves the balance at zero or above, and refuses any other.
    /// </summary>
    public bool TryChangeBalance(BigNumber amount, PlayerProfile changer, ChangeType changeType)
    {
        if (balance + amount < BigNumber.Zero) return false;
        balance = balance + amount;
        return true;
    }
    public void SetBalance(BigNumber amount, PlayerProfile changer, ChangeType changeType) { balance = amount; }
}

public sealed class GameManager : Extensions.NetworkSingleton<GameManager>
{
    public GameState state = GameState.HOME;
    public int daysPassed, daysLeft, successfulQuota, currentFloor;
    public long requiredQuotaToNextFloor;
    public BigNumber currentQuota;
    public double DifficultyQuotaMultiplier { get; set; } = 1;
    /// <summary>
    /// Every cutscene that the server has played, in order.
    /// </summary>
    public readonly List<int> PlayedCutscenes = new List<int>();
    private bool _endlessMode;
    private bool _isTransitioning;
    private BigNumber dayStartBalance;

    public bool EndlessMode { get { return _endlessMode; } }
    public bool Network_endlessMode { get { return _endlessMode; } set { _endlessMode = value; } }
    public int NetworksuccessfulQuota { get { return successfulQuota; } set { successfulQuota = value; } }
    public int NetworkcurrentFloor { get { return currentFloor; } set { currentFloor = value; } }
    public int NetworkdaysLeft { get { return daysLeft; } set { daysLeft = value; } }
    public long NetworkrequiredQuotaToNextFloor { get { return requiredQuotaToNextFloor; } set { requiredQuotaToNextFloor = value; } }

    public void ServerSetCutscene(int cutsceneIndex) { state = GameState.CUTSCENE; PlayedCutscenes.Add(cutsceneIndex); }

    /// <summary>
    /// Loads the state's scene for everyone: HomeScene, CasinoScene or WinStateScene.
    /// </summary>
    public void ServerSetScene(GameState next)
    {
        _isTransitioning = NetworkServer.isLoadingScene = true;
        state = next;
        SceneManager.LoadScene(next == GameState.RUNNING ? "CasinoScene" : next == GameState.CUTSCENE ? "WinStateScene" : "HomeScene");
        _isTransitioning = NetworkServer.isLoadingScene = false;
    }

    /// <summary>
    /// A new day: the day's opening cash is what a same-day retry gives back.
    /// </summary>
    public void ProgressGame()
    {
        daysPassed++;
        daysLeft = Math.Max(0, daysLeft - 1);
        MarkDayStart();
    }

    public void ServerRetrySameDay()
    {
        MoneyManager money = MoneyManager.Instance;
        money.SetBalance(BigNumber.Zero, null, ChangeType.SET_COMMAND);
        money.AddBalance(dayStartBalance, null, ChangeType.Normal);
    }

    internal void MarkDayStart() { dayStartBalance = MoneyManager.Instance.balance; }
}

public sealed class SaveManager : Extensions.NetworkSingleton<SaveManager>
{
    private SaveData currentSaveData;
    public string SaveDirectoryPath { get; set; } = "";
    public string CurrentSaveName { get { return currentSaveData == null ? null : currentSaveData.saveName; } }

    /// <summary>
    /// Starts a new save on its first day and writes it, as the save menu does.
    /// </summary>
    public void CreateSave(string saveName, int seed, SaveGameRules rules)
    {
        currentSaveData = SaveData.Fresh(saveName, seed, rules, Resources.Load<GameSettings>("GameSettings"));
        Apply();
        SaveGame();
    }

    /// <summary>
    /// Writes the current save, taken from the live managers, to saveName.json in SaveDirectoryPath.
    /// </summary>
    public void SaveGame()
    {
        GameManager manager = GameManager.Instance;
        MoneyManager money = MoneyManager.Instance;
        SaveData data = currentSaveData;
        data.successfulQuota = manager.successfulQuota; data.currentFloor = manager.currentFloor;
        data.daysLeft = manager.daysLeft; data.daysPassed = manager.daysPassed;
        data.requiredQuotaToNextFloor = manager.requiredQuotaToNextFloor; data.currentQuota = manager.currentQuota;
        data.money = money.balance; data.tickets = money.ticketBalance;
        if (data.rules != null) data.rules.endlessMode = manager.EndlessMode;
        Directory.CreateDirectory(SaveDirectoryPath);
        File.WriteAllText(Path.Combine(SaveDirectoryPath, data.saveName + ".json"), JsonUtility.ToJson(data));
    }

    /// <summary>
    /// Reads the current save back from its file and restores the managers from it; its cash is
    /// credited as the game credits money.
    /// </summary>
    public void LoadGame()
    {
        currentSaveData = JsonUtility.FromJson<SaveData>(File.ReadAllText(Path.Combine(SaveDirectoryPath, CurrentSaveName + ".json")));
        Apply();
    }

    /// <summary>
    /// A fresh run: the same save and seed back at the game's defaults.
    /// </summary>
    public void ResetCurrentSaveToDefaults()
    {
        GameSettings settings = Resources.Load<GameSettings>("GameSettings");
        currentSaveData = SaveData.Fresh(currentSaveData.saveName, currentSaveData.seed, SaveGameRules.FromGameSettings(settings), settings);
        Apply();
        SaveGame();
    }

    private void Apply()
    {
        GameManager manager = GameManager.Instance;
        MoneyManager money = MoneyManager.Instance;
        SaveData data = currentSaveData;
        manager.successfulQuota = data.successfulQuota; manager.currentFloor = data.currentFloor;
        manager.daysLeft = data.daysLeft; manager.daysPassed = data.daysPassed;
        manager.requiredQuotaToNextFloor = data.requiredQuotaToNextFloor; manager.currentQuota = data.currentQuota;
        manager.Network_endlessMode = data.rules != null && data.rules.endlessMode;
        money.SetBalance(BigNumber.Zero, null, ChangeType.SET_COMMAND);
        money.AddBalance(data.money, null, ChangeType.Normal);
        money.ticketBalance = data.tickets;
        manager.MarkDayStart();
    }
}

public sealed class WinSceneManager : Extensions.NetworkSingleton<WinSceneManager>
{
    public bool CameraFaded { get; private set; }
    public void RpcFadeCamera(bool fadeOut) { CameraFaded = fadeOut; }
}

/// <summary>
/// A casino game. A bet is taken from the shared bank; a game disabled with a bet still on the
/// table refunds it.
/// </summary>
public class GameBase : NetworkBehaviour
{
    public BigNumber bet;
    public PlayerProfile bettor;
    public bool PlaceBet(BigNumber amount, PlayerProfile player)
    {
        if (!MoneyManager.Instance.TryChangeBalance(-amount, player, ChangeType.Normal)) return false;
        bet = bet + amount; bettor = player;
        return true;
    }
    protected virtual void OnDisable()
    {
        if (bet <= BigNumber.Zero || MoneyManager.Instance == null) return;
        MoneyManager.Instance.AddBalance(bet, bettor, ChangeType.Normal);
        bet = BigNumber.Zero;
    }
}

public sealed class NPC : MonoBehaviour { }

public sealed class LootPool : ScriptableObject { }

public sealed class CasinoFloor : MonoBehaviour
{
    public int floorIndex;
    public LootPool lootPool;
}

public sealed class StampManager : Extensions.NetworkSingleton<StampManager>
{
    private readonly Dictionary<CasinoFloor, LootPool> _lootTableByFloor = new Dictionary<CasinoFloor, LootPool>();
    /// <summary>
    /// Maps every floor of the loaded scenes, inactive ones too, to its loot pool.
    /// </summary>
    public void RebuildFloorLookup()
    {
        _lootTableByFloor.Clear();
        foreach (CasinoFloor floor in FindObjectsByType<CasinoFloor>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            _lootTableByFloor[floor] = floor.lootPool;
    }
}

public sealed class ChallengeEntryUI : MonoBehaviour { }

/// <summary>
/// The save slot's settings panel, with its endless-mode toggle on a row named EndlessMode.
/// </summary>
public sealed class SaveSlotCustomizeUI : MonoBehaviour
{
    private Toggle endlessModeToggle;
    private void Awake()
    {
        var row = new GameObject("EndlessMode", typeof(RectTransform));
        row.transform.SetParent(transform, false);
        var toggle = new GameObject("Toggle", typeof(RectTransform));
        toggle.transform.SetParent(row.transform, false);
        endlessModeToggle = toggle.AddComponent<Toggle>();
    }
    public SaveGameRules GetRules()
    {
        GameSettings settings = Resources.Load<GameSettings>("GameSettings");
        return new SaveGameRules { endlessMode = endlessModeToggle.isOn, startingMoney = settings.startingMoney };
    }
    public void ApplyRules(SaveGameRules rules) { endlessModeToggle.isOn = rules.endlessMode; }
    public void Open()
    {
        gameObject.SetActive(true);
        ApplyRules(SaveGameRules.FromGameSettings(Resources.Load<GameSettings>("GameSettings")));
    }
}
