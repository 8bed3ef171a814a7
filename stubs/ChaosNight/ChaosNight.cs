/*
 * Stand-in for the Chaos Night 0.6.4 base plugin, written from this plugin's calls: its plugin
 * object with the members read by reflection, its engine state and rules as a run that Chaos Night
 * has not touched has them, its panel with the fresh-run help text, and the fresh-run save that it
 * prepares.
 */
using BepInEx;
using ChaosNight.Core;
using UnityEngine;
using UnityEngine.UI;

namespace ChaosNight
{
    [BepInPlugin("co.quasaza.gwyf.chaosnight", "Chaos Night", "0.6.4")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance;
        private ChaosUi ui;
        private Engine engine;
        private Rules rules;

        /// <summary>
        /// Builds the engine and the panel; the panel is built before any later plugin loads.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            engine = new Engine();
            rules = new Rules();
            ui = new ChaosUi();
            ui.BuildPanel(transform);
            Logger.LogInfo("Chaos Night 0.6.4 loaded.");
        }

        public bool NativeFeaturesAllowed() { return true; }
        /// <summary>
        /// Puts the manager's quota target back to the native starting quota.
        /// </summary>
        public void RestoreNativeTarget(GameManager manager)
        {
            manager.currentQuota = Resources.Load<GameSettings>("GameSettings").GetStartingQuota(manager.DifficultyQuotaMultiplier);
        }
        public Rules ReadRules() { return rules; }
    }

    /// <summary>
    /// Chaos Night's panel: a container of UI texts, rebuilt by each BuildPanel.
    /// </summary>
    internal sealed class ChaosUi
    {
        private GameObject _panelContainer;

        internal void BuildPanel(Transform parent)
        {
            if (_panelContainer != null) Object.Destroy(_panelContainer);
            _panelContainer = new GameObject("Chaos Night Panel", typeof(RectTransform));
            _panelContainer.transform.SetParent(parent, false);
            Label("Fresh run title", "Fresh run");
            Label("Fresh run value help", "Enter cash as $1000, 1.5K or 2M.");
        }

        private void Label(string name, string copy)
        {
            var label = new GameObject(name, typeof(RectTransform));
            label.transform.SetParent(_panelContainer.transform, false);
            label.AddComponent<Text>().text = copy;
        }
    }

    /// <summary>
    /// Prepares the save of a fresh run that starts on a given day with given cash.
    /// </summary>
    internal static class NativeSessionReset
    {
        internal static SaveData PrepareFresh(SaveManager save, GameManager manager, int day, BigNumber startingCash)
        {
            SaveData current = CurrentSave(save);
            return new SaveData
            {
                saveName = save.CurrentSaveName, seed = current == null ? 0 : current.seed,
                rules = current == null ? null : current.rules, daysPassed = day,
                successfulQuota = manager.successfulQuota, currentFloor = manager.currentFloor,
                requiredQuotaToNextFloor = manager.requiredQuotaToNextFloor,
                daysLeft = manager.daysLeft, money = startingCash, currentQuota = manager.currentQuota
            };
        }

        private static SaveData CurrentSave(SaveManager save)
        {
            return (SaveData)typeof(SaveManager).GetField("currentSaveData", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(save);
        }
    }
}

namespace ChaosNight.Core
{
    public sealed class Engine
    {
        public State State = new State();
    }

    /// <summary>
    /// A run Chaos Night has not touched: no run id, random state or round yet.
    /// </summary>
    public sealed class State
    {
        public string RunId = "";
        public uint RandomState;
        public int Round;
    }

    public sealed class Rules
    {
        public int Seed;
    }
}
