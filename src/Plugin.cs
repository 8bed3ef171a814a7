/*
 * Runs the mod's lifecycle and holds its per-run casino state. Awake builds the bridge, checkpoint
 * store, network, story rules, progression, floors and HUD, then applies every Harmony patch in
 * the assembly, and Update ticks them every frame. The host loads a CasinoState for the bridge's
 * current save key and run id, and saves it after each phase change; if that save throws, a cloned
 * copy is restored. Guests read the phase from the last L2Snapshot they received. Native cash
 * credits during an active Level 2 with a coin win are queued as bonuses and paid later, with a
 * BonusInFlight checkpoint on each side of the payment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Level2Casino
{
    /// <summary>
    /// Requires the chaos-night plugin at a minimum version and only optionally loads the police
    /// plugin, which Awake verifies when it is present.
    /// </summary>
    [BepInPlugin(Guid, "LEVEL 2 CASINO", Version)]
    [BepInDependency("co.quasaza.gwyf.chaosnight", "0.6.4")]
    [BepInDependency("co.quasaza.gwyf.itsthepolice", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "co.quasaza.gwyf.level2casino";
        public const string Version = "0.1.7";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; every Harmony patch checks it for null before
        /// calling in.
        /// </summary>
        internal static Plugin Instance;

        private Level2Bridge bridge;
        private Level2Network network;
        private Level2Store store;
        private Level2Progression progression;
        private Level2StoryRules story;
        private Level2Floors floors;
        private Level2Hud hud;
        private Harmony harmony;
        /// <summary>
        /// The host's checkpoint for the current save and run. It stays null until EnsureState
        /// loads it, and it is set back to null when hosting ends or a fresh run starts.
        /// </summary>
        private CasinoState state;
        /// <summary>
        /// The last snapshot received from the host; it only has meaning while network.HasSnapshot
        /// is true.
        /// </summary>
        private L2Snapshot guest;
        /// <summary>
        /// bonusFault latches after a failed or interrupted bonus payment and stops further
        /// bonuses. It also blocks bets until hosting ends, the run changes or a fresh run starts.
        /// </summary>
        private bool ready, wasHost, bonusFault;
        private float nextStateCheck;
        /// <summary>
        /// While non-empty, this message replaces the network status in Status.
        /// </summary>
        private string hold = "";
        /// <summary>
        /// Bonus amounts waiting to be paid; ObserveCredit caps the queue at 256 entries.
        /// </summary>
        private readonly List<Credit> credits = new List<Credit>();
        /// <summary>
        /// While true, StoryPhase reports a Pending unlock as Active, so the schedule can be
        /// prepared ahead of activation.
        /// </summary>
        internal bool PreparingLevel2Schedule;
        /// <summary>
        /// A per-thread nesting count of restore, refund and retry calls; credits seen while it is
        /// above zero are not eligible for a bonus.
        /// </summary>
        [ThreadStatic] internal static int RestoreDepth;
        /// <summary>
        /// Set while FlushCredits is paying, and passed to EligibleCredit so credits seen during
        /// the payout are not counted as earnings.
        /// </summary>
        [ThreadStatic] internal static bool PayingBonus;

        /// <summary>
        /// The host reads its own checkpoint, which must match the bridge's current save and run. A
        /// guest reads the host's snapshot and reports false until one has arrived.
        /// </summary>
        internal bool ActiveLevel2 => ready && (NetworkServer.active
            ? MatchingState && state.Phase == CasinoPhase.Active
            : network != null && network.HasSnapshot && guest.Phase == (byte)CasinoPhase.Active);
        /// <summary>
        /// Covers both Pending and Active, so it stays true from the boss win through Level 2 play.
        /// </summary>
        internal bool Level2Unlocked => ready && (NetworkServer.active
            ? MatchingState && (state.Phase == CasinoPhase.Pending || state.Phase == CasinoPhase.Active)
            : network != null && network.HasSnapshot && (guest.Phase == (byte)CasinoPhase.Pending || guest.Phase == (byte)CasinoPhase.Active));
        internal bool CompletedLevel2 => ready && (NetworkServer.active
            ? MatchingState && state.Phase == CasinoPhase.Completed
            : network != null && network.HasSnapshot && guest.Phase == (byte)CasinoPhase.Completed);
        /// <summary>
        /// Unlike the phase properties above, this does not require ready.
        /// </summary>
        internal bool CoinWon => NetworkServer.active
            ? MatchingState && state.CoinWon
            : network != null && network.HasSnapshot && guest.CoinWon;
        /// <summary>
        /// Stops the code from acting on a checkpoint left over from another save or run after the
        /// bridge switches.
        /// </summary>
        private bool MatchingState => state != null && bridge != null && state.SaveKey == bridge.SaveKey && state.RunId == bridge.RunId;
        internal bool HasStoryState => ready && MatchingState;
        internal string StoryIdentity => MatchingState ? state.SaveKey + ":" + state.RunId : "";
        public string PoliceBailChapterKey => Level2ChapterIdentity.Key(
            state, ready && NetworkServer.active && MatchingState);

        /// <summary>
        /// Example: with PreparingLevel2Schedule set and a saved Pending phase, story rules see
        /// Active. Without a matching checkpoint they always see Original.
        /// </summary>
        internal CasinoPhase StoryPhase => !MatchingState
            ? CasinoPhase.Original
            : (PreparingLevel2Schedule && state.Phase == CasinoPhase.Pending
                ? CasinoPhase.Active
                : state.Phase);
        /// <summary>
        /// A host-only gate on writing phase changes: the network must be ready, the bridge must
        /// allow it, and no scene may be loading.
        /// </summary>
        internal bool CanUnlockLevel2 => ready && NetworkServer.active && MatchingState
            && network.Ready && bridge.Allowed && !NetworkServer.isLoadingScene;
        /// <summary>
        /// The host also needs no payment in flight; a guest relies on the Ready flag the host
        /// reports.
        /// </summary>
        internal bool BonusReady => ActiveLevel2 && CoinWon && !bonusFault && (NetworkServer.active
            ? (CanUnlockLevel2 && !state.BonusInFlight)
            : (network.Ready && guest.Ready));
        internal string Status => string.IsNullOrEmpty(hold)
            ? (network == null ? "LEVEL 2 CASINO unavailable" : network.Status)
            : hold;

        /// <summary>
        /// If any step throws, the patches are undone, the network is disposed and ready stays
        /// false, so Update does nothing.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            try
            {
                bridge = new Level2Bridge();
                PluginInfo police;
                if (Chainloader.PluginInfos.TryGetValue(
                    "co.quasaza.gwyf.itsthepolice", out police))
                    Level2Bridge.VerifyOptionalPolice(police);
                store = new Level2Store(Path.Combine(Paths.ConfigPath, "Level2Casino", "checkpoints"));
                Action<string> log = text => Logger.LogInfo(text);
                // The network pulls host snapshots from MakeSnapshot and stores the snapshots it
                // receives into guest.
                network = new Level2Network(MakeSnapshot, received => guest = received, log, null);
                story = new Level2StoryRules(this, log);
                progression = new Level2Progression(this, log);
                floors = new Level2Floors(log);
                hud = new Level2Hud(this);
                harmony = new Harmony(Guid);
                // Applies every HarmonyPatch class in this assembly, including the nested ones in
                // Level2StoryRules.
                harmony.PatchAll(typeof(Plugin).Assembly);
                ready = true;
                Level2FreshRunCopy.ApplyExisting();
                Logger.LogInfo("LEVEL 2 CASINO 0.1.7 loaded. Story mode is required before the first boss; winning unlocks endless Level 2. Coin victory adds 5% to new crew cash. Every player needs matching versions.");
            }
            catch (Exception exception)
            {
                hold = "LEVEL 2 CASINO could not initialize: " + exception.GetBaseException().Message;
                Logger.LogError(hold);
                ready = false;
                if (harmony != null) harmony.UnpatchSelf();
                if (network != null) network.Dispose();
            }
        }

        private void Update()
        {
            if (!ready) return;
            // An exception from any tick becomes a hold message instead of escaping Update.
            try
            {
                // When the host role is lost, the checkpoint, queued bonuses and fault are
                // dropped, so hosting again reloads from the store.
                if (wasHost && !NetworkServer.active)
                {
                    state = null; credits.Clear(); bonusFault = false; hold = "";
                }
                wasHost = NetworkServer.active;
                // Checkpoint lookups run at most every quarter second of unscaled time, so they
                // continue while the game is paused.
                if (NetworkServer.active && Time.unscaledTime >= nextStateCheck)
                {
                    nextStateCheck = Time.unscaledTime + 0.25f;
                    EnsureState();
                }
                story.Tick();
                network.Tick();
                progression.Tick();
                floors.Tick(ActiveLevel2);
                hud.Tick();
            }
            catch (Exception exception) { Hold("LEVEL 2 CASINO is held: " + exception.GetBaseException().Message); }
        }

        /// <summary>
        /// Called from the native load, save and travel hooks, so the story rules are applied at
        /// once instead of on the next Update.
        /// </summary>
        internal void ReconcileStoryRules()
        {
            if (!ready || !NetworkServer.active || story == null) return;
            EnsureState();
            story.Tick();
        }

        /// <summary>
        /// Does nothing until the bridge reports a save key and a valid run id, and keeps the
        /// loaded state while those stay the same. On a switch it clears queued credits and the
        /// fault, then loads from the store or starts a new Original-phase state.
        /// </summary>
        private void EnsureState()
        {
            string key = bridge.SaveKey, run = bridge.RunId;
            if (string.IsNullOrEmpty(key) || !CasinoPolicy.ValidRunId(run)) return;
            if (state != null && state.SaveKey == key && state.RunId == run) return;
            credits.Clear(); bonusFault = false;
            state = store.Load(key, run) ?? new CasinoState { SaveKey = key, RunId = run };
            // A saved BonusInFlight means a payment started but its closing checkpoint was never
            // written, so bonuses stay off for this run.
            if (state.BonusInFlight)
            {
                bonusFault = true;
                Hold("An interrupted LEVEL 2 bonus payment was preserved. Bonuses are held to prevent duplicate cash; start a fresh run to clear it.");
            }
            else hold = "";
        }

        /// <summary>
        /// Only the current GameManager may unlock, and the unlock day recorded is daysPassed + 1.
        /// If saving or broadcasting throws, the state is rolled back to the clone and the
        /// exception is rethrown.
        /// </summary>
        internal bool TryUnlockLevel2(bool coinWon, GameManager manager)
        {
            EnsureState();
            if (!CanUnlockLevel2 || manager == null || manager != Level2Bridge.Manager) return false;
            var snapshot = CloneState();
            if (!CasinoPolicy.Unlock(state, coinWon, manager.daysPassed + 1)) return false;
            try { store.Save(state); hold = ""; network.Broadcast(); return true; }
            catch { state = snapshot; throw; }
        }

        /// <summary>
        /// Moves a saved Pending unlock to Active, throwing instead of returning false.
        /// </summary>
        internal void ActivateLevel2()
        {
            if (!CanUnlockLevel2) throw new InvalidOperationException("LEVEL 2's crew compatibility check is pending.");
            var snapshot = CloneState();
            if (!CasinoPolicy.Activate(state)) throw new InvalidOperationException("LEVEL 2 has no saved pending unlock.");
            try { store.Save(state); hold = ""; network.Broadcast(); }
            catch { state = snapshot; throw; }
        }

        internal void PrepareChapter(GameManager manager) { bridge.PrepareChapter(manager); }

        /// <summary>
        /// All queued bonuses must be paid first. Credits left after FlushCredits mean it returned
        /// early, for example because the bank singleton was missing, and completion then throws.
        /// A failed payment latches the fault, as in LateUpdate; a recorded completion clears the
        /// hold message.
        /// </summary>
        internal void CompleteLevel2()
        {
            try { FlushCredits(); } catch { bonusFault = true; throw; }
            if (credits.Count != 0) throw new InvalidOperationException("Earned LEVEL 2 cash bonuses are still waiting for the native bank.");
            var snapshot = CloneState();
            if (!MatchingState || !CasinoPolicy.Complete(state)) throw new InvalidOperationException("LEVEL 2 completion could not be recorded.");
            try { store.Save(state); credits.Clear(); hold = ""; network.Broadcast(); }
            catch { state = snapshot; throw; }
        }
        /// <summary>
        /// A field-by-field copy used as the rollback point for phase changes; any new CasinoState
        /// field must be copied here as well.
        /// </summary>
        private CasinoState CloneState() => new CasinoState
        {
            Schema = state.Schema, RunId = state.RunId, SaveKey = state.SaveKey,
            Phase = state.Phase, CoinWon = state.CoinWon,
            BonusInFlight = state.BonusInFlight, UnlockDay = state.UnlockDay,
            LayoutRevision = state.LayoutRevision, Revision = state.Revision
        };

        /// <summary>
        /// Cuts the message to 240 characters and ignores repeats, so each distinct message is
        /// logged and broadcast once; on the host it also pushes the new status to guests.
        /// </summary>
        internal void Hold(string message)
        {
            string value = message ?? "LEVEL 2 CASINO is waiting";
            if (value.Length > 240) value = value.Substring(0, 240);
            if (hold == value) return;
            hold = value; Logger.LogWarning(hold);
            if (network != null && NetworkServer.active) network.Broadcast();
        }

        /// <summary>
        /// Without a matching checkpoint, guests are told Original. Ready includes bonusFault, so a
        /// faulted host also turns off BonusReady on guests. LayoutRevision is always sent as 1.
        /// </summary>
        private L2Snapshot MakeSnapshot()
        {
            return new L2Snapshot
            {
                Phase = (byte)(MatchingState ? state.Phase : CasinoPhase.Original),
                CoinWon = MatchingState && state.CoinWon, UnlockDay = MatchingState ? state.UnlockDay : 0,
                LayoutRevision = Level2FloorPlan.LayoutVersion,
                Ready = ready && network != null && network.Ready && bridge.Allowed && !bonusFault,
                Status = Status
            };
        }
        /// <summary>
        /// Used by the TryChangeBalance hook to refuse spending during Level 2 while bonuses are
        /// faulted or the network is not ready.
        /// </summary>
        internal bool BlockBet => ActiveLevel2 && (bonusFault || network == null || !network.Ready);

        /// <summary>
        /// Runs on the host after every native AddBalance. EligibleCredit filters out credits from
        /// restores, refunds and bonus payouts and any ineligible change types. The bonus comes
        /// from the amount and the balance before and after, and is queued with the save, the run
        /// and the player's id, which is 0 when no player is given.
        /// </summary>
        internal void ObserveCredit(BigNumber amount, PlayerProfile actor, ChangeType kind, BigNumber before, MoneyManager money)
        {
            if (!NetworkServer.active || !ActiveLevel2 || !CoinWon || bonusFault || money == null
                || !CasinoPolicy.EligibleCredit(ActiveLevel2, CoinWon, RestoreDepth > 0, PayingBonus, true, (int)kind, amount.Mantissa)) return;

            BigNumber bonus = Level2CashMath.Bonus(amount, before, money.balance);
            if (bonus <= BigNumber.Zero) return;
            // Past 256 pending entries, the fault latches instead of the queue growing.
            if (credits.Count >= 256) { bonusFault = true; Hold("LEVEL 2 bonus queue exceeded its bound. New bets are held."); return; }
            credits.Add(new Credit { Key = state.SaveKey, Run = state.RunId,
                Player = actor == null ? 0 : actor.steamId, Amount = bonus });
        }

        /// <summary>
        /// Pays queued bonuses after the frame's native credits have been observed; any failure
        /// latches the fault and sets a hold message.
        /// </summary>
        private void LateUpdate()
        {
            if (!ready || credits.Count == 0) return;
            try { FlushCredits(); }
            catch (Exception exception) { bonusFault = true; Hold("LEVEL 2 bonus payment is held: " + exception.GetBaseException().Message); }
        }

        /// <summary>
        /// Skips while a restore is running or a previous payment is still marked in flight, and
        /// drops credits tagged with another save or run. Example: queued entries of 3 and 2 for
        /// one player and 4 for another become two payments, of 5 and 4.
        /// </summary>
        private void FlushCredits()
        {
            if (!NetworkServer.active || credits.Count == 0 || !ActiveLevel2 || !CoinWon || bonusFault
                || RestoreDepth > 0 || state.BonusInFlight) return;
            MoneyManager money = Extensions.NetworkSingleton<MoneyManager>.Instance;
            if (money == null) return;
            // Aggregate the queued bonuses by player.
            var groups = new Dictionary<ulong, BigNumber>();
            foreach (var item in credits)
            {
                if (item.Key != state.SaveKey || item.Run != state.RunId) continue;
                BigNumber current; groups.TryGetValue(item.Player, out current);
                groups[item.Player] = current + item.Amount;
            }
            // The queue is cleared before paying, so a failure partway through cannot pay the same
            // credits twice.
            credits.Clear(); if (groups.Count == 0) return;

            // Saving through SaveManager.SaveGame would itself flush bonuses and recurse. If the
            // process dies between the native credit and this second checkpoint, preserve the
            // marker rather than replaying restored character money on the next session.
            state.BonusInFlight = true; state.Revision++; store.Save(state);
            try
            {
                PayingBonus = true;
                foreach (var item in groups)
                {
                    PlayerProfile actor = FindActor(item.Key);
                    // Payable may reduce the amount according to the current balance; a result of
                    // zero or less skips that player.
                    BigNumber remaining = Level2CashMath.Payable(money.balance, item.Value);
                    if (remaining <= BigNumber.Zero) continue;
                    BigNumber before = money.balance;
                    // Credits go through as ChangeType.Cheat, and success also requires the raw
                    // balance to actually rise, the same raw test that Payable applied. A throw here
                    // leaves BonusInFlight saved as true.
                    if (!money.TryChangeBalance(remaining, actor, ChangeType.Cheat) || money.balance < before
                        || Level2CashMath.RawEqual(money.balance, before))
                        throw new InvalidOperationException("The native shared bank rejected its Level 2 bonus credit.");
                }
                // Reached only when every payment succeeded; this second checkpoint clears the
                // marker.
                state.BonusInFlight = false; state.Revision++; store.Save(state);
            }
            finally { PayingBonus = false; }
        }

        /// <summary>
        /// Searches the server connections one by one for a matching steamId. It returns null for 0
        /// or for a player who has left, and the credit is then made with no actor.
        /// </summary>
        private static PlayerProfile FindActor(ulong id)
        {
            foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
            {
                if (connection == null || connection.identity == null) continue;
                PlayerProfile profile = connection.identity.GetComponent<PlayerProfile>();
                if (profile != null && profile.steamId == id) return profile;
            }
            return null;
        }
        /// <summary>
        /// A restore throws away queued credits, while a refund keeps them. Both nest with
        /// AfterRestore, which never lets the depth drop below zero.
        /// </summary>
        internal void BeforeRestore() { credits.Clear(); RestoreDepth++; }
        internal void BeforeRefund() { RestoreDepth++; }
        internal void AfterRestore() { RestoreDepth = Math.Max(0, RestoreDepth - 1); }
        /// <summary>
        /// Passes FlushCredits along with an error callback that latches the fault and sets a hold
        /// message.
        /// </summary>
        internal void FlushBeforeSave() { if (NetworkServer.active) Level2SaveSettlement.Run(FlushCredits, error =>
        {
            bonusFault = true;
            Hold("LEVEL 2 bonus payment is held: " + error.GetBaseException().Message);
        }); }

        /// <summary>
        /// Host-only, and runs before the native save reset.
        /// </summary>
        internal void FreshRun()
        {
            if (!NetworkServer.active || store == null || bridge == null) return;
            PreparingLevel2Schedule = false;
            if (progression != null) progression.ResetForFreshRun();
            credits.Clear();
            string key = bridge.SaveKey, run = bridge.RunId;
            // Fence the preserved checkpoint before the native reset saves over the same slot.
            if (!string.IsNullOrEmpty(key) && CasinoPolicy.ValidRunId(run))
            {
                // A blank Original-phase state, saved for this save and run with a revision one
                // past the old checkpoint's.
                var fence = new CasinoState { SaveKey = key, RunId = run,
                    Revision = state == null ? 0 : state.Revision + 1 };
                store.Save(fence);
            }
            // Setting nextStateCheck to zero makes the next Update reload the checkpoint
            // immediately.
            state = null; bonusFault = false; hold = ""; nextStateCheck = 0;
        }
        /// <summary>
        /// Clears ready first so nothing ticks during teardown, and clears Instance only if it
        /// still points to this plugin.
        /// </summary>
        private void OnDestroy()
        {
            ready = false;
            if (harmony != null) harmony.UnpatchSelf();
            if (progression != null) progression.Dispose();
            if (floors != null) floors.Dispose();
            if (hud != null) hud.Dispose();
            if (network != null) network.Dispose();
            if (Instance == this) Instance = null;
        }
        private sealed class Credit { internal string Key, Run; internal ulong Player; internal BigNumber Amount; }
    }

    /// <summary>
    /// The prefix stores the pre-credit balance in __state, so the postfix can pass both the before
    /// and after values to ObserveCredit.
    /// </summary>
    [HarmonyPatch(typeof(MoneyManager), "AddBalance")]
    static class ObserveNativeCredit
    {
        static void Prefix(MoneyManager __instance, out BigNumber __state) { __state = __instance.balance; }
        static void Postfix(MoneyManager __instance, BigNumber amount, PlayerProfile changer, ChangeType changeType, BigNumber __state)
        {
            if (Plugin.Instance != null) Plugin.Instance.ObserveCredit(amount, changer, changeType, __state, __instance);
        }
    }

    /// <summary>
    /// While BlockBet holds, any negative Normal balance change is skipped and reported as failed;
    /// bonus credits use Cheat and are not affected.
    /// </summary>
    [HarmonyPatch(typeof(MoneyManager), "TryChangeBalance")]
    static class CompatibleLevel2Bets
    {
        static bool Prefix(BigNumber amount, ChangeType changeType, ref bool __result)
        {
            if (Plugin.Instance != null && Plugin.Instance.BlockBet && amount < BigNumber.Zero && changeType == ChangeType.Normal)
            { __result = false; return false; }
            return true;
        }
    }

    /// <summary>
    /// The Finalizer lowers RestoreDepth even when the original method throws, and returns the
    /// exception unchanged so it still propagates.
    /// </summary>
    [HarmonyPatch(typeof(GameBase), "OnDisable")]
    static class IgnoreCancelledGameRefunds
    {
        static void Prefix() { if (Plugin.Instance != null) Plugin.Instance.BeforeRefund(); }
        static Exception Finalizer(Exception __exception)
        { if (Plugin.Instance != null) Plugin.Instance.AfterRestore(); return __exception; }
    }

    /// <summary>
    /// Loading a save clears queued credits and stops the money it restores from counting toward
    /// bonuses.
    /// </summary>
    [HarmonyPatch(typeof(SaveManager), "LoadGame")]
    static class IgnoreRestoredMoney
    {
        static void Prefix() { if (Plugin.Instance != null) Plugin.Instance.BeforeRestore(); }
        static Exception Finalizer(Exception __exception)
        { if (Plugin.Instance != null) Plugin.Instance.AfterRestore(); return __exception; }
    }

    [HarmonyPatch(typeof(SaveManager), "ResetCurrentSaveToDefaults")]
    static class ResetCasinoChapter
    {
        static void Prefix() { if (Plugin.Instance != null) Plugin.Instance.FreshRun(); }
    }

    /// <summary>
    /// Pays pending bonuses, or latches the fault, before the native save writes money to disk.
    /// </summary>
    [HarmonyPatch(typeof(SaveManager), "SaveGame")]
    static class SettleBonusBeforeNativeSave
    {
        static void Prefix() { if (Plugin.Instance != null) Plugin.Instance.FlushBeforeSave(); }
    }

    /// <summary>
    /// A same-day retry throws away queued credits, just as a load does.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), "ServerRetrySameDay")]
    static class DiscardRetryCredits
    {
        static void Prefix() { if (Plugin.Instance != null) Plugin.Instance.BeforeRestore(); }
        static Exception Finalizer(Exception __exception)
        { if (Plugin.Instance != null) Plugin.Instance.AfterRestore(); return __exception; }
    }
}
