/*
 * The tests' one fixture. It boots the same host as the example in a fresh folder, and begins
 * behind Level2Bridge's pin by patching its private FileHash to answer the pinned hash for the
 * stand-in Chaos Night and game assemblies; only tests do this. Tests run one at a time, since the
 * stand-ins share static state.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Level2Casino.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Level2Casino.Tests
{
    internal static class Fixture
    {
        private static readonly Harmony Pin = new Harmony("level2casino.tests.pin");
        internal static string Root;

        /// <summary>
        /// Boots the host and loads Chaos Night (unless chaos is false) and the plugin, behind the
        /// pin unless pinned is false.
        /// </summary>
        internal static Plugin Start(bool pinned = true, bool chaos = true, Type before = null)
        {
            Pin.UnpatchAll(Pin.Id);
            Root = Path.Combine(Path.GetTempPath(), "level2casino-tests", Guid.NewGuid().ToString("N"));
            StandInHost.Boot(Root);
            if (pinned) Pin.Patch(AccessTools.Method(typeof(Level2Bridge), "FileHash"), new HarmonyMethod(typeof(Fixture), nameof(PinnedHash)));
            if (chaos) StandInHost.Load(typeof(ChaosNight.Plugin));
            if (before != null) StandInHost.Load(before);
            StandInHost.Load(typeof(Plugin));
            return Plugin.Instance;
        }

        private static bool PinnedHash(string path, ref string __result)
        {
            if (path == typeof(ChaosNight.Plugin).Assembly.Location) __result = Level2Bridge.BaseHash;
            else if (path == typeof(GameManager).Assembly.Location) __result = Level2Bridge.GameHash;
            else return true;
            return false;
        }

        internal static string Key { get { return Level2Store.Hash(StandInHost.SaveName + ":" + StandInHost.Seed); } }
        internal static string RunId { get { return Level2StoryPolicy.ResolveRunId("", 0, 0, StandInHost.Seed, 0); } }
        internal static Level2Store Store { get { return new Level2Store(Path.Combine(Root, "BepInEx", "config", "Level2Casino", "checkpoints")); } }
        internal static string SlotFile { get { return Path.Combine(Root, "Saves", StandInHost.SaveName + ".json"); } }
        internal static SaveData Saved { get { return JsonUtility.FromJson<SaveData>(File.ReadAllText(SlotFile)); } }
        internal static CasinoState State { get { return Get<CasinoState>(Plugin.Instance, "state"); } }

        /// <summary>
        /// Beats the boss as the game does: the win scene in its cutscene state, then the success
        /// cutscene (0 coin flip won, 2 debt paid), then five seconds of frames.
        /// </summary>
        internal static void WinBoss(int cutscene)
        {
            GameManager.Instance.ServerSetScene(GameState.CUTSCENE);
            Run(1);
            GameManager.Instance.ServerSetCutscene(cutscene);
            Run(50);
        }

        internal static bool Logged(string text) { lock (ManualLogSource.Entries) return ManualLogSource.Entries.Any(line => line.Contains(text)); }

        /// <summary>
        /// Runs frames of a tenth of a second each.
        /// </summary>
        internal static void Run(int frames = 3) { EngineLoop.Frames(frames, .1f); }

        internal static T Get<T>(object instance, string field) { return (T)AccessTools.Field(instance.GetType(), field).GetValue(instance); }
        internal static void Set(object instance, string field, object value) { AccessTools.Field(instance.GetType(), field).SetValue(instance, value); }
    }
}
