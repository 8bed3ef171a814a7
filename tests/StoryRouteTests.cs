/*
 * The story route before the first boss: a migrated save brought back with one backup, the
 * endless choice hidden, fresh runs starting with endless off; then the schedule rebuild it rests on.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Level2Casino.Tests
{
    public class StoryRouteTests
    {
        /// <summary>
        /// The folder where backups of rewritten slots are written.
        /// </summary>
        private static string Backups { get { return Path.Combine(Fixture.Root, "Saves", "Level2CasinoBackups"); } }

        [Fact]
        public void AMigratedSaveReturnsToTheStoryRouteWithOneBackup()
        {
            Fixture.Start();
            // Frames run first so the slot file exists before it is edited.
            Fixture.Run();
            SaveData data = Fixture.Saved;
            // Turns the slot into a migrated one, with endless on and eight quotas, past the
            // story's six.
            data.rules.endlessMode = true;
            data.successfulQuota = 8;
            File.WriteAllText(Fixture.SlotFile, JsonUtility.ToJson(data));
            // Loading, saving and progressing drive the edited save through the game's own path.
            SaveManager.Instance.LoadGame();
            Fixture.Run();
            SaveManager.Instance.SaveGame();
            GameManager.Instance.ProgressGame();

            var manager = GameManager.Instance;
            Assert.False(manager.EndlessMode);
            // Expected afterwards: quotas capped at 6, floor 4 after ProgressGame, no next-floor
            // threshold (long.MaxValue), and endless off both in memory and on disk.
            Assert.Equal(new[] { 6, 4 }, new[] { manager.successfulQuota, manager.currentFloor });
            Assert.Equal(long.MaxValue, manager.requiredQuotaToNextFloor);
            Assert.False(Fixture.Saved.rules.endlessMode);
            // Exactly one backup, holding the slot as it was, with endless on.
            Assert.Single(Directory.GetFiles(Backups));
            Assert.Contains("\"endlessMode\":true", File.ReadAllText(Directory.GetFiles(Backups)[0]));
            Assert.True(Fixture.Logged("Story route enforced before the first boss"));
        }

        [Fact]
        public void TheSaveMenuHidesTheEndlessChoice()
        {
            Fixture.Start();
            Resources.Load<GameSettings>("GameSettings").endlessMode = true;
            var ui = new GameObject("Customize").AddComponent<SaveSlotCustomizeUI>();
            var toggle = ui.GetComponentsInChildren<Toggle>(true)[0];
            ui.Open();
            Assert.False(toggle.isOn);
            Assert.False(toggle.interactable);
            // The whole row, the toggle's parent, is hidden as well.
            Assert.False(toggle.transform.parent.gameObject.activeSelf);
            bool? notified = null;
            toggle.onValueChanged += on => notified = on;
            // Rules asking for endless still leave the toggle off, while listeners are told true.
            ui.ApplyRules(new SaveGameRules { endlessMode = true });
            Assert.False(toggle.isOn);
            Assert.True(notified);
            toggle.SetIsOnWithoutNotify(true);
            // Even a toggle forced on without notification yields rules with endless off.
            Assert.False(ui.GetRules().endlessMode);

            // With the parent renamed Row and shown again, Open is expected to hide only the
            // toggle and leave the row visible.
            toggle.transform.parent.name = "Row";
            toggle.transform.parent.gameObject.SetActive(true);
            ui.Open();
            Assert.False(toggle.gameObject.activeSelf);
            Assert.True(toggle.transform.parent.gameObject.activeSelf);
        }

        private static SaveData PrepareFresh()
        {
            // Calls Chaos Night's non-public PrepareFresh by reflection and rethrows the inner
            // exception, so Assert.Throws sees the real type instead of TargetInvocationException.
            MethodInfo prepare = typeof(ChaosNight.Plugin).Assembly.GetType("ChaosNight.NativeSessionReset").GetMethod("PrepareFresh", BindingFlags.Static | BindingFlags.NonPublic);
            try { return (SaveData)prepare.Invoke(null, new object[] { SaveManager.Instance, GameManager.Instance, 4, BigNumber.FromLong(1500) }); }
            catch (TargetInvocationException exception) { throw exception.InnerException; }
        }

        [Fact]
        public void AFreshRunStartsOnTheStoryRoute()
        {
            Fixture.Start();
            // Nine quotas and no current save data, yet the fresh run must start on 6 quotas at
            // floor 4, with endless off and 500 starting money; the 4 passed in comes back as days
            // passed.
            GameManager.Instance.successfulQuota = 9;
            Fixture.Set(SaveManager.Instance, "currentSaveData", null);
            SaveData fresh = PrepareFresh();
            Assert.False(fresh.rules.endlessMode);
            Assert.Equal(500, fresh.rules.startingMoney);
            Assert.Equal(new[] { 6, 4, 4 }, new[] { fresh.successfulQuota, fresh.currentFloor, fresh.daysPassed });

            // With GameSettings removed, the fresh start throws for want of the story schedule.
            Resources.Add("GameSettings", null);
            Assert.Equal("LEVEL 2 needs the native story schedule before starting a fresh run.", Assert.Throws<InvalidOperationException>(() => PrepareFresh()).Message);
        }

        private static StorySchedule Normalize(int quotas, params long[] thresholds)
        {
            // The other inputs stay fixed (Original phase, the flag on, floor 1, 4 to the next
            // floor, 6 as the last argument), so only the quota count and thresholds vary.
            return Level2StoryPolicy.NormalizeBeforeBoss(CasinoPhase.Original, true, quotas, 1, 4, 6, thresholds);
        }

        [Fact]
        public void TheScheduleIsRebuiltFromTheFloorThresholds()
        {
            long[] floors = { 0, 2, 4 };
            // With thresholds 0, 2 and 4, three quotas sit on floor 1 (2 ≤ 3 < 4) needing 4, which
            // matches the inputs, so nothing changed. Five quotas reach floor 2 and need 6, the
            // last argument. Nine are capped at 6 on floor 3 with no further threshold. -2 is
            // raised to 0 on floor 0, needing 2.
            var three = Normalize(3, floors);
            Assert.Equal(new long[] { 3, 1, 4 }, new long[] { three.SuccessfulQuota, three.CurrentFloor, three.RequiredQuotaToNextFloor });
            Assert.False(three.Changed);
            var five = Normalize(5, floors);
            Assert.Equal(new long[] { 5, 2, 6 }, new long[] { five.SuccessfulQuota, five.CurrentFloor, five.RequiredQuotaToNextFloor });
            var over = Normalize(9, floors);
            Assert.Equal(new long[] { 6, 3, long.MaxValue }, new long[] { over.SuccessfulQuota, over.CurrentFloor, over.RequiredQuotaToNextFloor });
            var under = Normalize(-2, floors);
            Assert.Equal(new long[] { 0, 0, 2 }, new long[] { under.SuccessfulQuota, under.CurrentFloor, under.RequiredQuotaToNextFloor });
            Assert.True(under.Changed);

            // In the Active phase, or with the flag off, the values come back unchanged, even with
            // no thresholds.
            var kept = Level2StoryPolicy.NormalizeBeforeBoss(CasinoPhase.Active, true, 9, 7, 5, 6, null);
            Assert.Equal(new long[] { 9, 7, 5, 0 }, new long[] { kept.SuccessfulQuota, kept.CurrentFloor, kept.RequiredQuotaToNextFloor, kept.Changed ? 1 : 0 });
            Assert.False(Level2StoryPolicy.NormalizeBeforeBoss(CasinoPhase.Original, false, 9, 7, 5, 6, null).Changed);

            // Expected to be rejected: a last argument of 0, the undefined phase 4, missing or
            // null thresholds, a first threshold other than 0, thresholds that do not rise, and a
            // threshold reaching 6.
            Assert.Throws<ArgumentOutOfRangeException>(() => Level2StoryPolicy.NormalizeBeforeBoss(CasinoPhase.Original, true, 1, 0, 0, 0, floors));
            Assert.Throws<ArgumentOutOfRangeException>(() => Level2StoryPolicy.NormalizeBeforeBoss((CasinoPhase)4, true, 1, 0, 0, 6, floors));
            Assert.Throws<ArgumentException>(() => Normalize(1));
            Assert.Throws<ArgumentException>(() => Normalize(1, null));
            Assert.Throws<ArgumentException>(() => Normalize(1, 1, 2));
            Assert.Throws<ArgumentException>(() => Normalize(1, 0, 2, 2));
            Assert.Throws<ArgumentException>(() => Normalize(1, 0, 6));
        }
    }
}
