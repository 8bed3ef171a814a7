/*
 * The host's checkpoint per save and run, the fresh-run fence and the police bail chapter
 * key; then the store, the phase policy and the run id that it rests on.
 */
using System;
using System.IO;
using Mirror;
using Xunit;

namespace Level2Casino.Tests
{
    public class CheckpointTests
    {
        [Fact]
        public void TheHostKeepsAFencedCheckpointPerSaveAndRun()
        {
            var plugin = Fixture.Start();
            Fixture.Run();
            Assert.Equal("native", plugin.PoliceBailChapterKey);
            Fixture.WinBoss(0);
            CasinoState saved = Fixture.Store.Load(Fixture.Key, Fixture.RunId);
            Assert.Equal(CasinoPhase.Active, saved.Phase);
            // After the coin win, the key is the hash of the save key, the run id and a trailing
            // 1.
            string chapter = Level2Store.Hash("level2:" + Fixture.Key + ":" + Fixture.RunId + ":1");
            Assert.Equal(chapter, plugin.PoliceBailChapterKey);

            // Shutting the server down drops the loaded state and clears the key. A new host on
            // the same save and run reads the checkpoint back and gets the same key.
            NetworkServer.Shutdown();
            Fixture.Run(1);
            Assert.Equal("", plugin.PoliceBailChapterKey);
            Assert.Null(Fixture.State);
            NetworkServer.StartHost(Example.StandInHost.Player("Host again", 7));
            Fixture.Run();
            Assert.Equal(chapter, plugin.PoliceBailChapterKey);

            SaveManager.Instance.ResetCurrentSaveToDefaults();
            // Resetting the save writes a fence instead of deleting the checkpoint: the phase goes
            // back to Original and the revision goes up by one.
            CasinoState fence = Fixture.Store.Load(Fixture.Key, Fixture.RunId);
            Assert.Equal(CasinoPhase.Original, fence.Phase);
            Assert.Equal(saved.Revision + 1, fence.Revision);
            Fixture.Run(1);
            Assert.Equal("native", plugin.PoliceBailChapterKey);
            Assert.False(plugin.Level2Unlocked);
        }

        [Fact]
        public void AnInterruptedBonusPaymentHoldsBonuses()
        {
            Fixture.Start();
            // CoinWon and UnlockDay make this state valid, so the in-flight flag alone is what
            // holds bonuses.
            Fixture.Store.Save(new CasinoState { SaveKey = Fixture.Key, RunId = Fixture.RunId, Phase = CasinoPhase.Active, CoinWon = true, UnlockDay = 1, BonusInFlight = true });
            Fixture.Run();
            Assert.StartsWith("An interrupted LEVEL 2 bonus payment was preserved.", Plugin.Instance.Status);
            Assert.False(Plugin.Instance.BonusReady);
        }

        private static CasinoState Fresh(string key) { return new CasinoState { SaveKey = key, RunId = "0badcafe" }; }

        [Fact]
        public void TheStoreFallsBackToItsBackupAndChecksWhatItReads()
        {
            string directory = Path.Combine(Path.GetTempPath(), "level2casino-tests", Guid.NewGuid().ToString("N"));
            var store = new Level2Store(directory);
            string key = Level2Store.Hash("a"), file = Path.Combine(directory, key + ".json");
            var state = Fresh(key);
            store.Save(state);
            state.Revision = 5;
            store.Save(state);
            // The second save is expected to keep the first, at revision 0, as the backup, and a
            // different run id gives null.
            Assert.Null(store.Load(key, "0badcaff"));

            // The state sits in the file as an escaped JSON string. Changing its revision alone
            // makes the read fail, so Load falls back to the backup.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\\\"Revision\\\":5", "\\\"Revision\\\":6"));
            Assert.Equal(0, store.Load(key, "0badcafe").Revision);
            File.WriteAllText(file, new string(' ', 8193));
            Assert.Equal(0, store.Load(key, "0badcafe").Revision);
            File.Delete(file + ".bak");
            // Once the backup is gone, a bad file throws instead of returning null.
            Assert.Throws<InvalidDataException>(() => store.Load(key, "0badcafe"));

            string other = Level2Store.Hash("b");
            store.Save(Fresh(other));
            File.Copy(Path.Combine(directory, other + ".json"), file, true);
            // A well-formed file saved under another key is refused at this key, as are a key
            // containing a path and a run id in capitals.
            Assert.Throws<InvalidDataException>(() => store.Load(key, "0badcafe"));
            Assert.Throws<InvalidDataException>(() => store.Load("../" + key.Substring(3), "0badcafe"));
            Assert.Throws<InvalidDataException>(() => store.Save(new CasinoState { SaveKey = key, RunId = "0BADCAFE" }));
        }

        [Fact]
        public void PhasesMoveOneWayFromValidStates()
        {
            var state = Fresh(Level2Store.Hash("a"));
            // Each step needs the one before it. Activate fails before Unlock, Unlock needs a day
            // above 0 and succeeds only once, and Complete waits while a bonus is in flight. The
            // three accepted steps leave revision 3.
            Assert.False(CasinoPolicy.Activate(state));
            Assert.False(CasinoPolicy.Unlock(state, true, 0));
            Assert.True(CasinoPolicy.Unlock(state, true, 3));
            Assert.False(CasinoPolicy.Unlock(state, false, 4));
            Assert.True(CasinoPolicy.Activate(state));
            state.BonusInFlight = true;
            Assert.False(CasinoPolicy.Complete(state));
            state.BonusInFlight = false;
            Assert.True(CasinoPolicy.Complete(state));
            Assert.Equal(3, state.Revision);
            Assert.Equal(3, state.UnlockDay);
            Assert.False(CasinoPolicy.Activate(state));

            // These states are invalid: CoinWon while still Original, Pending with nothing else
            // set, and a bonus in flight without CoinWon. At revision long.MaxValue, Unlock is
            // refused.
            Assert.False(CasinoPolicy.Valid(new CasinoState { SaveKey = state.SaveKey, RunId = "0badcafe", CoinWon = true }));
            Assert.False(CasinoPolicy.Valid(new CasinoState { SaveKey = state.SaveKey, RunId = "0badcafe", Phase = CasinoPhase.Pending }));
            Assert.False(CasinoPolicy.Valid(new CasinoState { SaveKey = state.SaveKey, RunId = "0badcafe", Phase = CasinoPhase.Active, UnlockDay = 1, BonusInFlight = true }));
            Assert.False(CasinoPolicy.Unlock(new CasinoState { SaveKey = state.SaveKey, RunId = "0badcafe", Revision = long.MaxValue }, true, 1));
        }

        [Fact]
        public void AnUntouchedRunGetsItsIdFromTheSeeds()
        {
            // A well-formed lowercase id is kept whatever the numbers, and a malformed one gives
            // an empty string. An empty id is derived only when the second and third arguments are
            // zero, and then from the last two, as the change from 2 to 0 shows.
            Assert.Equal("0badcafe", Level2StoryPolicy.ResolveRunId("0badcafe", 9, 9, 1, 2));
            Assert.Equal("", Level2StoryPolicy.ResolveRunId("0BADCAFE", 0, 0, 1, 2));
            Assert.Equal("", Level2StoryPolicy.ResolveRunId("", 1, 0, 1, 2));
            Assert.Equal("", Level2StoryPolicy.ResolveRunId("", 0, 1, 1, 2));
            Assert.Equal("9e3779bb", Level2StoryPolicy.ResolveRunId("", 0, 0, 1, 2));
            Assert.Equal("9e3779b8", Level2StoryPolicy.ResolveRunId("", 0, 0, 1, 0));
            Assert.Equal("6d2b79f5", Level2StoryPolicy.ResolveRunId("", 0, 0, unchecked((int)0x9e3779b9), 0));
        }
    }
}
