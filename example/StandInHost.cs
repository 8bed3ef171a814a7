/*
 * The host's boot on the stand-ins, shared by the example and the tests: it does BepInEx's and the
 * game's part and no more. Boot clears the engine, points BepInEx's config folder into the given
 * root, puts GameSettings into Resources, loads HomeScene with the game's managers and a save on its
 * first day, and starts hosting with the local player. Load hands a plugin to BepInEx's loader.
 * Scenes have no files: Populate gives the win scene its two debt zones and the casino its stamp
 * manager when they load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Level2Casino.Example
{
    public static class StandInHost
    {
        public const string SaveName = "slot";
        public const int Seed = 42;
        public const ulong HostSteamId = 76561198000000001;

        public static void Boot(string root)
        {
            NetworkServer.Shutdown();
            NetworkClient.Shutdown();
            EngineLoop.Reset();
            Chainloader.Reset();
            Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
            var settings = ScriptableObject.CreateInstance<GameSettings>();
            settings.quotas = new long[] { 300, 600, 1200, 2400, 4800, 9600 };
            settings.floorData = new List<FloorData>();
            foreach (long access in new long[] { 0, 1, 3, 5 }) settings.floorData.Add(new FloorData { requiredQuotaToAccess = access });
            settings.daysBeforeQuota = 3;
            settings.startingMoney = 500;
            Resources.Add("GameSettings", settings);
            SceneManager.sceneLoaded += Populate;
            SceneManager.LoadScene("HomeScene");
            var managers = new GameObject("Game Managers");
            UnityEngine.Object.DontDestroyOnLoad(managers);
            managers.AddComponent<MoneyManager>();
            managers.AddComponent<GameManager>();
            managers.AddComponent<SaveManager>().SaveDirectoryPath = Path.Combine(root, "Saves");
            SaveManager.Instance.CreateSave(SaveName, Seed, SaveGameRules.FromGameSettings(settings));
            NetworkServer.StartHost(Player("Host", HostSteamId));
        }

        /// <summary>
        /// A player object kept across scenes, carrying its profile.
        /// </summary>
        public static NetworkIdentity Player(string name, ulong steamId)
        {
            var player = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(player);
            player.AddComponent<PlayerProfile>().steamId = steamId;
            return player.AddComponent<NetworkIdentity>();
        }

        public static BaseUnityPlugin Load(Type pluginType) { return Chainloader.Load(pluginType); }

        private static void Populate(Scene scene)
        {
            if (scene.name == "WinStateScene")
            {
                new GameObject("Win Scene").AddComponent<WinSceneManager>();
                foreach (string zone in new[] { "DebtZoneCoinFlip", "DebtZonePayDebt" })
                {
                    var anchor = new GameObject(zone);
                    GameObject.CreatePrimitive(PrimitiveType.Cube).transform.SetParent(anchor.transform, false);
                }
            }
            else if (scene.name == "CasinoScene") new GameObject("Stamp Manager").AddComponent<StampManager>();
        }
    }
}
