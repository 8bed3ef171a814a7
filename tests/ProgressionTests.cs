/*
 * The boss win unlocking Level 2 and moving the crew to the casino, the next win
 * completing it, and the notice boards in the win scene; then the holds and retries they rest on.
 */
using System.IO;
using System.Linq;
using Mirror;
using TMPro;
using UnityEngine.SceneManagement;
using Xunit;

namespace Level2Casino.Tests
{
    public class ProgressionTests
    {
        /// <summary>
        /// A crew that has played ten days, beaten the story's six quotas and holds 2000.
        /// </summary>
        private static Plugin StartAtTheBoss()
        {
            var plugin = Fixture.Start();
            // Ten days, six quotas and floor 3 put the crew at the boss, and three frames let the
            // plugin see that state.
            GameManager.Instance.daysPassed = 10;
            GameManager.Instance.successfulQuota = 6;
            GameManager.Instance.currentFloor = 3;
            MoneyManager.Instance.SetBalance(BigNumber.FromLong(2000), null, ChangeType.SET_COMMAND);
            Fixture.Run();
            return plugin;
        }

        [Fact]
        public void ACoinWinMovesTheCrewIntoLevel2WithItsBankroll()
        {
            var plugin = StartAtTheBoss();
            Fixture.WinBoss(0);
            Assert.Equal("CasinoScene", SceneManager.GetActiveScene().name);
            Assert.True(plugin.ActiveLevel2 && plugin.CoinWon);
            // Unlock day 11 is the ten days passed plus one.
            Assert.Equal(11, Fixture.State.UnlockDay);
            SaveData saved = Fixture.Saved;
            // The slot is rewritten for Level 2: quotas and floor reset to 0, three days left,
            // days passed kept at 10, one quota to the next floor, a 2500 quota, the 2000 balance
            // kept because the coin was won, and endless mode on.
            Assert.Equal(new long[] { 0, 0, 3, 10, 1 }, new long[] { saved.successfulQuota, saved.currentFloor, saved.daysLeft, saved.daysPassed, saved.requiredQuotaToNextFloor });
            Assert.Equal("2500", saved.GetCurrentQuota().ToString());
            Assert.Equal("2000", saved.GetMoney().ToString());
            Assert.True(saved.rules.endlessMode && GameManager.Instance.EndlessMode);
            Assert.Single(Directory.GetFiles(Path.Combine(Fixture.Root, "Saves", "Level2CasinoBackups"), "slot-before-level2-*"));
            // The success cutscene is not recorded as played; the ending is left for the
            // completing win.
            Assert.Empty(GameManager.Instance.PlayedCutscenes);
        }

        [Fact]
        public void ADebtPaidCrewRestartsWithDayOneCash()
        {
            var plugin = StartAtTheBoss();
            Fixture.WinBoss(2);
            Assert.True(plugin.ActiveLevel2);
            Assert.False(plugin.CoinWon);
            // Without the coin the balance drops to 500 day-one cash, while the quota stays 2500.
            Assert.Equal("500", Fixture.Saved.GetMoney().ToString());
            Assert.Equal("2500", Fixture.Saved.GetCurrentQuota().ToString());
        }

        [Fact]
        public void TheNextWinCompletesLevel2AndPlaysTheEnding()
        {
            var plugin = StartAtTheBoss();
            Fixture.WinBoss(0);
            Fixture.WinBoss(2);
            Assert.True(plugin.CompletedLevel2);
            // The checkpoint on disk records completion, and the cutscene played is the completing
            // win's 2.
            Assert.Equal(CasinoPhase.Completed, Fixture.Store.Load(Fixture.Key, Fixture.RunId).Phase);
            Assert.Equal(new[] { 2 }, GameManager.Instance.PlayedCutscenes);
        }

        [Fact]
        public void ASavedUnlockResumesFromHome()
        {
            Fixture.Start();
            // A Pending checkpoint for this save and run is picked up at home, and 50 frames (5 s)
            // are enough to reach the casino with day-one cash.
            Fixture.Store.Save(new CasinoState { SaveKey = Fixture.Key, RunId = Fixture.RunId, Phase = CasinoPhase.Pending, UnlockDay = 4 });
            Fixture.Run(50);
            Assert.Equal("CasinoScene", SceneManager.GetActiveScene().name);
            Assert.True(Plugin.Instance.ActiveLevel2);
            Assert.Equal("500", Fixture.Saved.GetMoney().ToString());
        }

        private static string Board(string anchor)
        {
            // Each notice board is the single TextMeshPro under a root object named after its
            // zone, inactive children included.
            var zone = SceneManager.GetActiveScene().GetRootGameObjects().Single(go => go.name == anchor);
            return zone.GetComponentsInChildren<TextMeshPro>(true).Single().text;
        }

        [Fact]
        public void NoticeBoardsFollowTheChapter()
        {
            StartAtTheBoss();
            // In the cutscene state, before any choice, each zone shows its own offer.
            GameManager.Instance.ServerSetScene(GameState.CUTSCENE);
            Fixture.Run(1);
            Assert.Equal("LEVEL 2 CASINO\nWIN THE COIN FLIP\n+5% ON NEW CREW CASH\nTHROUGHOUT LEVEL 2", Board("DebtZoneCoinFlip"));
            Assert.Equal("LEVEL 2 CASINO\nPAY YOUR DEBT TO ADVANCE\nSTANDARD CREW CASH\nNO COIN FLIP BONUS", Board("DebtZonePayDebt"));
            // After the debt-paid cutscene, both boards show the same unlocked notice.
            GameManager.Instance.ServerSetCutscene(2);
            Fixture.Run(1);
            Assert.StartsWith("LEVEL 2 CASINO UNLOCKED\nDEBT PAID", Board("DebtZoneCoinFlip"));
            Assert.Equal(Board("DebtZoneCoinFlip"), Board("DebtZonePayDebt"));
            // Five seconds move the crew to the casino, and the next win scene then announces
            // endless play.
            Fixture.Run(50);
            GameManager.Instance.ServerSetScene(GameState.CUTSCENE);
            Fixture.Run(1);
            Assert.Contains("ENDLESS PLAY UNLOCKED", Board("DebtZonePayDebt"));
        }

        [Fact]
        public void ABlockedTransitionHoldsAndIsRetried()
        {
            var plugin = StartAtTheBoss();
            // A connection with no player keeps the crew from being ready, so the win is held
            // before any unlock.
            NetworkServer.AddConnection(1, true, false, null);
            GameManager.Instance.ServerSetScene(GameState.CUTSCENE);
            GameManager.Instance.ServerSetCutscene(0);
            Fixture.Run(50);
            Assert.Equal("LEVEL 2 CASINO is waiting for every player to have the same compatible mod build.", plugin.Status);
            Assert.False(plugin.Level2Unlocked);

            // With that connection removed the unlock goes ahead, but because the slot file is
            // deleted the move holds in the win scene with the unlock already recorded.
            NetworkServer.RemoveConnection(1);
            File.Delete(Fixture.SlotFile);
            Fixture.Run(5);
            Assert.Equal("LEVEL 2 CASINO transition is held: The native save file is missing; continuation cannot preserve recovery data.", plugin.Status);
            Assert.True(plugin.Level2Unlocked);
            Assert.Equal("WinStateScene", SceneManager.GetActiveScene().name);
            // Saving recreates the slot, and within 25 frames the held move is retried without a
            // new win.
            SaveManager.Instance.SaveGame();
            Fixture.Run(25);
            Assert.True(plugin.ActiveLevel2);
            Assert.Equal("CasinoScene", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void AnUnrecordedCompletionBlocksTheEndingUntilItIsRecorded()
        {
            var plugin = StartAtTheBoss();
            Fixture.WinBoss(0);
            string checkpoints = Path.Combine(Fixture.Root, "BepInEx", "config", "Level2Casino", "checkpoints");
            // An empty file where the checkpoints folder was makes recording completion fail, so
            // the second win holds: the chapter stays active and no ending plays.
            Directory.Move(checkpoints, checkpoints + ".away");
            File.WriteAllText(checkpoints, "");
            Fixture.WinBoss(0);
            Assert.StartsWith("LEVEL 2 completion is held: ", plugin.Status);
            Assert.True(plugin.ActiveLevel2);
            Assert.Empty(GameManager.Instance.PlayedCutscenes);

            // Once the folder is restored, the retry records completion within 25 frames and plays
            // the held win's cutscene, 0.
            File.Delete(checkpoints);
            Directory.Move(checkpoints + ".away", checkpoints);
            Fixture.Run(25);
            Assert.True(plugin.CompletedLevel2);
            Assert.Equal("", plugin.Status);
            Assert.Equal(new[] { 0 }, GameManager.Instance.PlayedCutscenes);
        }
    }
}
