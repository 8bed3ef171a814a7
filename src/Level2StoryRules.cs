/*
 * Ties the native endless-mode setting and the quota and floor schedule to the casino phase. The
 * save-customize UI hides and clears the endless choice, and new or fresh-run rules always start
 * with endless off. On the host, Tick compares the saved rules against the schedule
 * Level2StoryPolicy expects for the current StoryPhase. When they differ, it backs up the selected
 * save file once per save and seed, then writes the endless flag and the adjusted quota, floor and
 * next-floor requirement into both SaveData and the GameManager's networked fields.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Level2Casino
{
    /// <summary>
    /// Owned by Plugin; only Tick and PreserveSave use instance state, and the static members serve
    /// the patches.
    /// </summary>
    internal sealed class Level2StoryRules
    {
        /// <summary>
        /// Reflection handles that are null when the member is missing; HideChoice ignores a null
        /// handle, while PreserveSave throws.
        /// </summary>
        private static readonly FieldInfo EndlessToggle = AccessTools.Field(typeof(SaveSlotCustomizeUI), "endlessModeToggle");
        private static readonly MethodInfo SaveDirectory = AccessTools.PropertyGetter(typeof(SaveManager), "SaveDirectoryPath");
        private readonly Plugin owner;
        private readonly Action<string> log;
        /// <summary>
        /// The save file and seed last backed up, so repeated reconciliations copy each slot only
        /// once.
        /// </summary>
        private string backedUpSlot;

        internal Level2StoryRules(Plugin plugin, Action<string> logger) { owner = plugin; log = logger; }

        /// <summary>
        /// Turns the toggle off without firing its listeners and disables it. It then hides the
        /// whole row when the parent is named EndlessMode, and otherwise hides only the toggle.
        /// </summary>
        internal static void HideChoice(SaveSlotCustomizeUI ui)
        {
            Toggle toggle = ui == null || EndlessToggle == null ? null : EndlessToggle.GetValue(ui) as Toggle;
            if (toggle == null) return;
            toggle.SetIsOnWithoutNotify(false);
            toggle.interactable = false;
            Transform row = toggle.transform.parent;
            if (row != null && row.name == "EndlessMode") { row.gameObject.SetActive(false); return; }
            toggle.gameObject.SetActive(false);
        }

        internal static void NewRules(SaveGameRules rules) { if (rules != null) rules.endlessMode = false; }

        /// <summary>
        /// Sets up a freshly prepared run with endless off and the schedule set for the Original
        /// phase, with migration forced on.
        /// </summary>
        internal static void FreshRules(SaveData data)
        {
            if (data == null) return;
            GameSettings settings = Resources.Load<GameSettings>("GameSettings");
            if (settings == null) throw new InvalidOperationException("LEVEL 2 needs the native story schedule before starting a fresh run.");
            if (data.rules == null) data.rules = SaveGameRules.FromGameSettings(settings);
            data.rules.endlessMode = false;
            ApplySchedule(data, settings, CasinoPhase.Original, true);
        }

        internal void Tick()
        {
            if (!Mirror.NetworkServer.active || !owner.HasStoryState) return;
            SaveManager save = Extensions.NetworkSingleton<SaveManager>.Instance;
            GameManager manager = Level2Bridge.Manager;
            SaveData data = Level2Bridge.SaveData;
            if (save == null || manager == null || data == null || data.rules == null) return;
            GameSettings settings = Resources.Load<GameSettings>("GameSettings");
            if (settings == null || settings.quotas == null || settings.quotas.Length == 0) return;
            CasinoPhase phase = owner.StoryPhase;
            bool endless = Level2StoryPolicy.UseEndless(phase);
            // Migration applies only before the unlock, and only when the save shows endless in
            // effect or more successful quotas than the story has; for example, 4 successful
            // against 3 story quotas forces it.
            bool migrate = phase == CasinoPhase.Original
                && (data.rules.endlessMode || manager.EndlessMode || data.successfulQuota > settings.quotas.Length);
            StorySchedule schedule = Schedule(data, settings, phase, migrate);
            // Nothing is backed up or written when the flags and schedule already agree.
            bool changed = data.rules.endlessMode != endless || manager.EndlessMode != endless || schedule.Changed;
            if (!changed) return;
            // The backup happens before any field changes, so if it throws, the save data stays
            // untouched.
            PreserveSave(save, data);
            data.rules.endlessMode = endless;
            manager.Network_endlessMode = endless;
            if (schedule.Changed)
            {
                data.successfulQuota = schedule.SuccessfulQuota;
                data.currentFloor = schedule.CurrentFloor;
                data.requiredQuotaToNextFloor = schedule.RequiredQuotaToNextFloor;
                manager.NetworksuccessfulQuota = data.successfulQuota;
                manager.NetworkcurrentFloor = data.currentFloor;
                manager.NetworkrequiredQuotaToNextFloor = data.requiredQuotaToNextFloor;
            }
            if (log != null) log(endless
                ? "First boss completed: endless play is active inside LEVEL 2 CASINO."
                : "Story route enforced before the first boss; Endless Mode is unavailable. Cash, tickets, inventory and absolute day are preserved.");
        }

        /// <summary>
        /// Needs at least four floors and one quota, and passes each floor's access requirement in
        /// floor order.
        /// </summary>
        private static StorySchedule Schedule(SaveData data, GameSettings settings, CasinoPhase phase, bool migrate)
        {
            if (settings.floorData == null || settings.floorData.Count < 4 || settings.quotas == null || settings.quotas.Length < 1)
                throw new InvalidOperationException("The native story/four-floor schedule is unavailable.");
            long[] access = new long[settings.floorData.Count];
            for (int i = 0; i < access.Length; i++) access[i] = settings.floorData[i].requiredQuotaToAccess;
            return Level2StoryPolicy.NormalizeBeforeBoss(phase, migrate, data.successfulQuota, data.currentFloor,
                data.requiredQuotaToNextFloor, settings.quotas.Length, access);
        }

        private static void ApplySchedule(SaveData data, GameSettings settings, CasinoPhase phase, bool migrate)
        {
            StorySchedule schedule = Schedule(data, settings, phase, migrate);
            data.successfulQuota = schedule.SuccessfulQuota;
            data.currentFloor = schedule.CurrentFloor;
            data.requiredQuotaToNextFloor = schedule.RequiredQuotaToNextFloor;
        }

        private void PreserveSave(SaveManager save, SaveData data)
        {
            // The save name must be a bare file name, so the backup path stays inside the save
            // directory.
            if (string.IsNullOrEmpty(data.saveName) || Path.GetFileName(data.saveName) != data.saveName || SaveDirectory == null)
                throw new InvalidOperationException("The selected story save cannot be backed up.");
            string directory = (string)SaveDirectory.Invoke(save, null);
            string source = Path.Combine(directory, data.saveName + ".json");
            // Including the seed means a new run in the same save file gets its own backup.
            string slot = source + ":" + data.seed;
            if (backedUpSlot == slot) return;
            // If the save file does not exist yet, nothing is copied, but the slot is still marked
            // as backed up.
            if (File.Exists(source))
            {
                string backups = Path.Combine(directory, "Level2CasinoBackups");
                Directory.CreateDirectory(backups);
                // A timestamp plus a random GUID keeps names unique, and File.Copy with overwrite
                // off throws rather than replacing a file.
                string copy = Path.Combine(backups, data.saveName + "-before-story-route-"
                    + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".json");
                File.Copy(source, copy, false);
                // Reads both files back and throws if the copy differs from the source.
                if (File.ReadAllText(source) != File.ReadAllText(copy)) throw new IOException("Story-route backup readback failed.");
                if (log != null) log("Selected native save backed up before applying the Level 2 story route.");
            }
            backedUpSlot = slot;
        }

        [HarmonyPatch(typeof(SaveSlotCustomizeUI), "GetRules")]
        private static class CustomizeStoryRules
        {
            static void Postfix(SaveGameRules __result) { if (Plugin.Instance != null) NewRules(__result); }
        }

        [HarmonyPatch(typeof(SaveSlotCustomizeUI), "ApplyRules")]
        private static class HideEndlessChoice
        {
            static void Postfix(SaveSlotCustomizeUI __instance) { if (Plugin.Instance != null) HideChoice(__instance); }
        }

        [HarmonyPatch(typeof(SaveSlotCustomizeUI), "Open")]
        private static class HideEndlessChoiceOnOpen
        {
            static void Postfix(SaveSlotCustomizeUI __instance) { if (Plugin.Instance != null) HideChoice(__instance); }
        }

        [HarmonyPatch(typeof(SaveGameRules), "FromGameSettings")]
        private static class NewStoryDefaults
        {
            static void Postfix(SaveGameRules __result) { if (Plugin.Instance != null) NewRules(__result); }
        }

        [HarmonyPatch(typeof(SaveManager), "LoadGame")]
        private static class ApplySavedStoryRules
        {
            /// <summary>
            /// Runs after the chaos-night plugin's LoadGame postfix, so the state that plugin loads
            /// is reconciled last.
            /// </summary>
            [HarmonyAfter("co.quasaza.gwyf.chaosnight")]
            static void Postfix() { if (Plugin.Instance != null) Plugin.Instance.ReconcileStoryRules(); }
        }

        [HarmonyPatch(typeof(SaveManager), "SaveGame")]
        private static class SaveStoryRules
        {
            /// <summary>
            /// Given first priority so the rules are reconciled before the other SaveGame prefixes,
            /// including bonus settlement.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Prefix() { if (Plugin.Instance != null) Plugin.Instance.ReconcileStoryRules(); }
        }

        [HarmonyPatch(typeof(GameManager), "ProgressGame")]
        private static class TravelStoryRules
        {
            static void Prefix() { if (Plugin.Instance != null) Plugin.Instance.ReconcileStoryRules(); }
        }

        [HarmonyPatch]
        private static class PrepareFreshStoryRules
        {
            /// <summary>
            /// Looks up the chaos-night plugin's PrepareFresh by name; the type lookup throws if
            /// the type is missing.
            /// </summary>
            static MethodBase TargetMethod()
            {
                Type reset = typeof(ChaosNight.Plugin).Assembly.GetType("ChaosNight.NativeSessionReset", true);
                return AccessTools.Method(reset, "PrepareFresh",
                    new[] { typeof(SaveManager), typeof(GameManager), typeof(int), typeof(BigNumber) });
            }
            static void Postfix(SaveData __result) { if (Plugin.Instance != null) FreshRules(__result); }
        }
    }
}
