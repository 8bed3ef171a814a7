/*
 * Runs only on the host, where NetworkServer is active, and moves a crew that has beaten the boss
 * into a second casino chapter. A Harmony prefix on GameManager.ServerSetCutscene catches the
 * success cutscene, records the request and holds the crew on the boss scene. Tick, called every
 * frame, later starts the ContinueCrew coroutine. That coroutine backs up the save slot, resets
 * the floor and quota schedule, sets the debt target from the bankroll, saves and reads the save
 * back, then asks the native code to load the casino scene for everyone. The flags requested,
 * running, scheduled, saved and completionPending let each step retry every two seconds without
 * redoing finished work. Once the chapter is active, the next success cutscene records completion
 * and lets the native ending run.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Mirror;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Level2Casino {
    internal sealed class Level2Progression : IDisposable {
        /// <summary>
        /// These reflected members are null when the game does not have them, and every place that
        /// uses them checks for null first.
        /// </summary>
        private static readonly MethodInfo UnfadeBossCamera = AccessTools.Method(typeof(WinSceneManager), "RpcFadeCamera", new[] { typeof(bool) });
        private static readonly MethodInfo NativeSaveDirectory = AccessTools.PropertyGetter(typeof(SaveManager), "SaveDirectoryPath");
        private static readonly FieldInfo NativeTransitioning = AccessTools.Field(typeof(GameManager), "_isTransitioning");
        /// <summary>
        /// The Harmony prefix is static, so it reaches the live instance through this field;
        /// Dispose clears it only while it still points at this instance.
        /// </summary>
        private static Level2Progression current;
        private readonly Plugin owner;
        private readonly Action<string> log;
        private readonly Level2BossSigns signs;
        /// <summary>
        /// scheduled and saved mark steps already done for the current request, so a retry does not
        /// back up or reset the schedule a second time.
        /// </summary>
        private bool requested;
        private bool coinWon;
        private bool running;
        private bool scheduled;
        private bool saved;
        private bool disposed;
        private bool completionPending;
        private int finalCutscene;
        /// <summary>
        /// nextAttempt is the earliest unscaled time for the next retry; displayUntil keeps the
        /// boss scene on screen for four seconds before the transition starts.
        /// </summary>
        private float nextAttempt;
        private float displayUntil;
        private GameManager requestedManager;
        private string requestedIdentity;
        private Coroutine routine;

        internal Level2Progression(Plugin plugin, Action<string> logger) {
            owner = plugin;
            log = logger;
            current = this;
            signs = new Level2BossSigns(plugin, logger);
        }

        internal void Tick() {
            if (disposed) return;
            signs.Tick();
            // On a client, or after hosting stops, any work in progress is dropped so it cannot
            // act on a session this instance no longer runs.
            if (!NetworkServer.active) {
                if (routine != null) owner.StopCoroutine(routine);
                routine = null;
                completionPending = running = requested = false;
                return;
            }
            string scene = SceneManager.GetActiveScene().name;
            // A changed StoryIdentity means the pending work belongs to another run, so all
            // request state is cleared instead of being applied to it.
            if ((requested || completionPending) && requestedIdentity != owner.StoryIdentity) {
                ResetForFreshRun();
                return;
            }
            // Retries a completion that BeforeCutscene held back, only on the boss scene and after
            // the retry delay, and replays the blocked cutscene only once completion has
            // succeeded; the replayed call passes through BeforeCutscene again, which lets it
            // through once CompletedLevel2 is true.
            if (completionPending) {
                if (requestedManager == null || scene != "WinStateScene" || Time.unscaledTime < nextAttempt) return;
                try {
                    if (!owner.CompletedLevel2) owner.CompleteLevel2();
                    completionPending = false;
                    requestedManager.ServerSetCutscene(finalCutscene);
                } catch (Exception exception) {
                    owner.Hold("LEVEL 2 completion is held: " + exception.Message);
                    nextAttempt = Time.unscaledTime + 2.0f;
                }
                return;
            }
            if (owner.CompletedLevel2) { requested = false; return; }
            // A saved unlock with no pending request starts one from the home or boss scene,
            // taking coinWon from the owner rather than from a cutscene index.
            if (!requested && owner.Level2Unlocked && !owner.ActiveLevel2 && (scene == "HomeScene" || scene == "WinStateScene")) {
                requested = true;
                coinWon = owner.CoinWon;
                requestedManager = Extensions.NetworkSingleton<GameManager>.Instance;
                requestedIdentity = owner.StoryIdentity;
                scheduled = saved = false;
                displayUntil = Time.unscaledTime + 4.0f;
            }
            if (!requested || running || Time.unscaledTime < nextAttempt || requestedManager == null) return;
            if (scene != "WinStateScene" && scene != "HomeScene") return;
            // Holds until every player has the same compatible mod build, and checks again once
            // per second.
            if (!owner.CanUnlockLevel2) {
                owner.Hold("LEVEL 2 CASINO is waiting for every player to have the same compatible mod build.");
                nextAttempt = Time.unscaledTime + 1.0f;
                return;
            }
            // No retry delay is set here, so the start is attempted again on the next frame once
            // the native transition is over.
            if (NativeTransitioning != null && (bool)NativeTransitioning.GetValue(requestedManager)) return;
            routine = owner.StartCoroutine(ContinueCrew());
        }

        /// <summary>
        /// Returning false skips the native ServerSetCutscene; with no live instance the native
        /// method always runs.
        /// </summary>
        [HarmonyPatch(typeof(GameManager), "ServerSetCutscene")]
        private static class SuccessfulBossExit {
            private static bool Prefix(GameManager __instance, int cutsceneIndex) {
                return current == null || current.BeforeCutscene(__instance, cutsceneIndex);
            }
        }

        /// <summary>
        /// Only cutscene indices 0 and 2 on the boss scene are treated as a boss success; index 0
        /// sets coinWon and index 2 means the debt was paid.
        /// </summary>
        private bool BeforeCutscene(GameManager manager, int index) {
            if (disposed || !NetworkServer.active || manager == null || manager.state != GameState.CUTSCENE || SceneManager.GetActiveScene().name != "WinStateScene") return true;
            if (index != 0 && index != 2) return true;
            if (owner.CompletedLevel2) return true;
            // During the active chapter, a success completes the chapter and lets the native
            // ending play; if completion throws, the cutscene is blocked and its index is kept so
            // Tick can replay it.
            if (owner.ActiveLevel2) {
                try {
                    owner.CompleteLevel2();
                    Write("Second casino completed; native ending continues and the chapter bonus ends.");
                    return true;
                } catch (Exception exception) {
                    completionPending = true;
                    requestedManager = manager;
                    requestedIdentity = owner.StoryIdentity;
                    finalCutscene = index;
                    owner.Hold("LEVEL 2 completion is held: " + exception.Message);
                    RestoreBossView();
                    nextAttempt = Time.unscaledTime + 2.0f;
                    return false;
                }
            }
            // Only the first capture records the request, so later cutscene calls keep the
            // original manager and coinWon.
            if (!requested) {
                requested = true;
                requestedManager = manager;
                coinWon = index == 0;
                requestedIdentity = owner.StoryIdentity;
                scheduled = saved = false;
                nextAttempt = 0.0f;
                displayUntil = Time.unscaledTime + 4.0f;
                Write("Native boss success captured: " + (coinWon ? "coin flip won" : "debt paid") + "; preparing the crew's second casino.");
            }
            RestoreBossView();
            // A failed unlock only puts the flow on hold, because ContinueCrew tries the unlock
            // again before any transition.
            if (!owner.Level2Unlocked && owner.CanUnlockLevel2) {
                try { owner.TryUnlockLevel2(coinWon, manager); }
                catch (Exception exception) { owner.Hold("LEVEL 2 CASINO could not save its unlock: " + exception.Message); }
            }
            // The native cutscene is always suppressed here so that the crew stays on the boss
            // scene for the chapter transition.
            return false;
        }

        private IEnumerator ContinueCrew() {
            running = true;
            while (Time.unscaledTime < displayUntil) yield return null;
            bool transitionRequested = false;
            try {
                string scene = SceneManager.GetActiveScene().name;
                // Several frames have passed since Tick checked, so every condition is checked
                // again; throwing sends the failure to the shared hold-and-retry path below.
                if (!NetworkServer.active || requestedManager == null || requestedManager != Extensions.NetworkSingleton<GameManager>.Instance || string.IsNullOrEmpty(requestedIdentity) || requestedIdentity != owner.StoryIdentity || (scene != "HomeScene" && scene != "WinStateScene") || NetworkServer.isLoadingScene || !owner.CanUnlockLevel2) {
                    throw new InvalidOperationException("The crew or native scene transition is not ready.");
                }
                if (!owner.Level2Unlocked && !owner.TryUnlockLevel2(coinWon, requestedManager)) throw new InvalidOperationException("The unlock has not been saved yet.");
                SaveManager save = Extensions.NetworkSingleton<SaveManager>.Instance;
                GameSettings settings = Resources.Load<GameSettings>("GameSettings");
                MoneyManager money = Extensions.NetworkSingleton<MoneyManager>.Instance;
                // At least four floors are required, and floor index 1 supplies the first access
                // threshold below.
                if (save == null || settings == null || money == null || settings.daysBeforeQuota <= 0 || settings.floorData == null || settings.floorData.Count < 4) {
                    throw new InvalidOperationException("The native four-floor casino schedule is unavailable.");
                }
                // This block runs once per request, so a retry does not make a second backup or
                // work the target out again from a changed balance.
                if (!scheduled) {
                    PreserveNativeSave(save);
                    owner.PrepareChapter(requestedManager);
                    BigNumber requirement = settings.GetStartingQuota(requestedManager.DifficultyQuotaMultiplier);
                    // Example: with a balance of 1000 and a starting quota of 800, carried is
                    // 1250, which becomes the target; with a balance of 400, carried is 500 and
                    // the target stays at 800.
                    BigNumber carried = money.balance * 1.25;
                    if (carried > requirement) requirement = carried;
                    if (requirement <= BigNumber.Zero || requirement > BigNumber.MaxValue || double.IsNaN(requirement.Mantissa) || double.IsInfinity(requirement.Mantissa)) throw new InvalidOperationException("The next casino's debt target exceeds the native money representation.");
                    // The schedule goes back to the first floor with a full quota period, while
                    // daysPassed is kept so the absolute day count continues.
                    requestedManager.NetworksuccessfulQuota = 0;
                    requestedManager.NetworkcurrentFloor = 0;
                    requestedManager.NetworkdaysLeft = settings.daysBeforeQuota;
                    requestedManager.NetworkrequiredQuotaToNextFloor = settings.floorData[1].requiredQuotaToAccess;
                    requestedManager.currentQuota = requirement;
                    scheduled = true;
                    Write("Second casino schedule prepared: absolute day " + (requestedManager.daysPassed + 1) + ", first floor, carried bankroll " + money.balance + ", new target " + requirement + ".");
                }
                owner.PreparingLevel2Schedule = true;
                owner.ReconcileStoryRules();
                if (!saved) {
                    // If the coin flip was not won, the balance is replaced by the selected save's
                    // day-one starting cash; if it was won, the bankroll carries over unchanged.
                    var inheritDayOneCapital = !owner.CoinWon;
                    var bankroll = money.balance;
                    var requiredStartingCash = bankroll;
                    if (inheritDayOneCapital) {
                        var selected = Level2Bridge.SaveData;
                        if (selected == null || selected.rules == null || selected.rules.startingMoney < 0L) {
                            throw new InvalidOperationException("The selected save's day-one starting cash is unavailable.");
                        }
                        requiredStartingCash = BigNumber.FromLong(selected.rules.startingMoney);
                    }
                    // The balance is checked after it is set and again after saving, and on any
                    // failure the original bankroll is restored before the error is rethrown, so a
                    // retry starts from the same cash.
                    try {
                        if (inheritDayOneCapital && money.balance != requiredStartingCash)
                            money.SetBalance(requiredStartingCash, null, ChangeType.SET_COMMAND);
                        if (inheritDayOneCapital && money.balance != requiredStartingCash)
                            throw new IOException("The native bank did not accept the selected save's starting cash.");
                        try { save.SaveGame(); } catch { }
                        if (inheritDayOneCapital && money.balance != requiredStartingCash)
                            throw new IOException("The saved chapter changed its required starting cash.");
                        VerifySavedSchedule(save, requestedManager, money);
                        saved = true;
                    } catch {
                        if (inheritDayOneCapital && !saved && money.balance != bankroll)
                            money.SetBalance(bankroll, null, ChangeType.SET_COMMAND);
                        throw;
                    }
                }
                // requested is cleared only after the native scene change has been asked for, so
                // any earlier failure leaves the request open for a retry.
                if (!owner.ActiveLevel2) owner.ActivateLevel2();
                requestedManager.ServerSetScene(GameState.RUNNING);
                requested = false;
                transitionRequested = true;
                Write("Native synchronized CasinoScene transition requested for the entire crew.");
            } catch (Exception exception) {
                owner.Hold("LEVEL 2 CASINO transition is held: " + exception.Message);
                RestoreBossView();
            } finally {
                owner.PreparingLevel2Schedule = false;
                running = false;
                routine = null;
                // The delay is set only on failure, so a successful transition leaves nextAttempt
                // unchanged.
                if (!transitionRequested) nextAttempt = Time.unscaledTime + 2.0f;
            }
        }

        private static string SlotPath(SaveManager save) {
            var name = save.CurrentSaveName;
            // A name with a directory part fails this check; for example, "a/b" gives a file name
            // of "b", which does not equal the name.
            if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name || NativeSaveDirectory == null) {
                throw new InvalidOperationException("The selected native save slot is unavailable.");
            }
            return Path.Combine((string)NativeSaveDirectory.Invoke(save, null), name + ".json");
        }

        /// <summary>
        /// Makes a copy of the slot with a UTC timestamp to the millisecond in its name; because
        /// overwrite is false, an existing backup with the same name makes the copy throw instead
        /// of being replaced.
        /// </summary>
        private void PreserveNativeSave(SaveManager save) {
            var path = SlotPath(save);
            if (!File.Exists(path)) {
                throw new IOException(
                    "The native save file is missing; continuation cannot preserve recovery data.");
            }
            var directory = Path.Combine(Path.GetDirectoryName(path), "Level2CasinoBackups");
            Directory.CreateDirectory(directory);
            var backup = Path.Combine(
                directory,
                Path.GetFileNameWithoutExtension(path) + "-before-level2-" +
                    DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + ".json");
            File.Copy(path, backup, false);
            if (File.ReadAllText(path) != File.ReadAllText(backup)) {
                throw new IOException("Native save recovery backup did not verify.");
            }
            Write("Native selected-slot recovery backup retained before the chapter reset.");
        }

        /// <summary>
        /// Reads the slot file back with JsonUtility and requires every schedule field, the cash,
        /// the tickets and endless mode to match the live managers.
        /// </summary>
        private static void VerifySavedSchedule(SaveManager save, GameManager manager, MoneyManager money) {
            var path = SlotPath(save);
            var saved = File.Exists(path)
                ? JsonUtility.FromJson<SaveData>(File.ReadAllText(path))
                : null;
            if (saved == null || saved.saveName != save.CurrentSaveName ||
                saved.successfulQuota != manager.successfulQuota ||
                saved.currentFloor != manager.currentFloor ||
                saved.daysLeft != manager.daysLeft ||
                saved.daysPassed != manager.daysPassed ||
                saved.requiredQuotaToNextFloor != manager.requiredQuotaToNextFloor ||
                saved.GetCurrentQuota() != manager.currentQuota ||
                saved.GetMoney() != money.balance ||
                saved.tickets != money.ticketBalance ||
                saved.rules == null || !saved.rules.endlessMode ||
                !manager.EndlessMode) {
                throw new IOException("Native chapter schedule, cash or ticket save readback did not match.");
            }
        }

        /// <summary>
        /// Runs inside error paths, so its own failures are only logged.
        /// </summary>
        private void RestoreBossView() {
            try {
                var manager = Extensions.NetworkSingleton<WinSceneManager>.Instance;
                if (manager != null && UnfadeBossCamera != null) UnfadeBossCamera.Invoke(manager, new object[] { false });
            } catch (Exception exception) { Write("Boss view restoration: " + exception.Message); }
        }

        private void Write(string text) { if (log != null) log(text); }

        /// <summary>
        /// Clears every request field and the owner's schedule flag, so the next success is treated
        /// as a new request.
        /// </summary>
        internal void ResetForFreshRun() {
            if (routine != null && owner != null) owner.StopCoroutine(routine);
            routine = null;
            requestedManager = null;
            requestedIdentity = null;
            requested = coinWon = running = scheduled = saved = completionPending = false;
            finalCutscene = 0;
            nextAttempt = displayUntil = 0.0f;
            owner.PreparingLevel2Schedule = false;
        }
        /// <summary>
        /// Setting disposed makes Tick do nothing, and clearing current makes the prefix let native
        /// cutscenes run.
        /// </summary>
        public void Dispose() {
            disposed = true;
            if (routine != null && owner != null) owner.StopCoroutine(routine);
            signs.Dispose();
            if (ReferenceEquals(current, this)) current = null;
        }
    }
}
