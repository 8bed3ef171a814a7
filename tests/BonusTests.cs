/*
 * The crew cash bonus paid on new cash during Level 2 after a coin win, and bets held
 * while bonuses are faulted; then the cash rules, the exclusions, the queue bound and a rejected
 * payout. A Harmony patch on the bank records (or refuses) the payouts.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Xunit;

namespace Level2Casino.Tests
{
    /// <summary>
    /// Each test rebuilds its run through Level2, which resets the static patch and Paid list.
    /// Dispose removes the patch so no other test class sees it.
    /// </summary>
    public class BonusTests : IDisposable
    {
        private static readonly Harmony Bank = new Harmony("level2casino.tests.bank");
        private static readonly List<string> Paid = new List<string>();
        private static MoneyManager Money { get { return MoneyManager.Instance; } }

        public void Dispose() { Bank.UnpatchAll(Bank.Id); }

        /// <summary>
        /// A Harmony postfix on TryChangeBalance. Its parameters receive the patched method's
        /// arguments by name, and it keeps only Cheat changes, which is how these tests pick out
        /// bonus payouts.
        /// </summary>
        private static void Record(BigNumber amount, PlayerProfile changer, ChangeType changeType)
        {
            if (changeType == ChangeType.Cheat) Paid.Add(amount + " to " + (changer == null ? 0 : changer.steamId));
        }
        /// <summary>
        /// A Harmony prefix. For a Cheat change it returns false, so the original is skipped and
        /// the call reports false. For any other change it returns true, and the original runs and
        /// sets the result itself.
        /// </summary>
        private static bool Refuse(ChangeType changeType, ref bool __result) { __result = false; return changeType != ChangeType.Cheat; }

        /// <summary>
        /// Level 2 active after a boss win with cutscene 0 (coin) or 2 (debt), with 1000 in the bank
        /// and the host's profile returned.
        /// </summary>
        private static PlayerProfile Level2(int cutscene = 0, string bank = nameof(Record))
        {
            Bank.UnpatchAll(Bank.Id);
            Paid.Clear();
            Fixture.Start();
            Fixture.WinBoss(cutscene);
            // The patch goes on after the boss win, so money moved by the win itself is neither
            // recorded nor refused. Refuse fills the prefix slot and Record the postfix slot; the
            // other slot stays null.
            Bank.Patch(AccessTools.Method(typeof(MoneyManager), "TryChangeBalance"), bank == nameof(Refuse) ? new HarmonyMethod(typeof(BonusTests), bank) : null, bank == nameof(Record) ? new HarmonyMethod(typeof(BonusTests), bank) : null);
            Money.SetBalance(BigNumber.FromLong(1000), null, ChangeType.SET_COMMAND);
            return NetworkServer.localConnection.identity.GetComponent<PlayerProfile>();
        }

        private static void Credit(long amount, PlayerProfile player) { Money.AddBalance(BigNumber.FromLong(amount), player, ChangeType.Normal); }

        [Fact]
        public void NewCrewCashEarnsFivePercentPaidPerPlayer()
        {
            PlayerProfile host = Level2();
            var guest = Example.StandInHost.Player("Guest", 2);
            NetworkServer.AddConnection(1, true, true, guest);
            // 5% of the host's 100 gives 5 and 5% of the guest's 80 gives 4, paid as separate
            // payments. The balance becomes 1000 + 180 + 9 = 1189.
            Credit(60, host); Credit(40, host); Credit(80, guest.GetComponent<PlayerProfile>());
            long revision = Fixture.State.Revision;
            Fixture.Run(1);
            Assert.Equal(new[] { "5 to " + Example.StandInHost.HostSteamId, "4 to 2" }, Paid);
            Assert.Equal("1189", Money.balance.ToString());
            Assert.False(Fixture.Store.Load(Fixture.Key, Fixture.RunId).BonusInFlight);
            Assert.Equal(revision + 2, Fixture.State.Revision);

            // Saving without running a frame still gives 1399, which is 1189 + 200 plus the 10
            // bonus on that 200.
            Credit(200, host);
            SaveManager.Instance.SaveGame();
            Assert.Equal("1399", Fixture.Saved.GetMoney().ToString());
        }

        [Fact]
        public void BetsAreHeldWhileBonusesAreFaulted()
        {
            PlayerProfile host = Level2();
            var table = new GameObject("Table").AddComponent<GameBase>();
            Assert.True(table.PlaceBet(BigNumber.FromLong(100), host));
            // 1000 less the 100 bet leaves 900. Then 257 credits of 20 add 5140 and overrun the
            // queue bound, after which bets and ordinary debits are refused while Cheat changes
            // still pass.
            for (int i = 0; i < 257; i++) Credit(20, host);
            Assert.Equal("LEVEL 2 bonus queue exceeded its bound. New bets are held.", Plugin.Instance.Status);
            Assert.False(table.PlaceBet(BigNumber.FromLong(100), host));
            Assert.False(Money.TryChangeBalance(BigNumber.FromLong(-1), host, ChangeType.Normal));
            Assert.True(Money.TryChangeBalance(BigNumber.FromLong(-1), host, ChangeType.Cheat));
            Credit(100, host);
            Fixture.Run(1);
            // 900 + 5140 − 1 + 100 = 6139, so no bonus is paid while bonuses are faulted.
            Assert.Equal("6139", Money.balance.ToString());
        }

        [Fact]
        public void RestoredRefundedAndRetriedCashEarnsNothing()
        {
            PlayerProfile host = Level2();
            Credit(100, host);
            SaveManager.Instance.LoadGame();
            Fixture.Run(1);
            Credit(100, host);
            GameManager.Instance.ServerRetrySameDay();
            Fixture.Run(1);
            var table = new GameObject("Table").AddComponent<GameBase>();
            table.PlaceBet(BigNumber.FromLong(100), host);
            table.gameObject.SetActive(false);
            Fixture.Run(1);
            Assert.Empty(Paid);
            Credit(100, host);
            Fixture.Run(1);
            Assert.Single(Paid);
            // There is one payment, for the last 100: 605 is the balance left by the load, the
            // retry and the refund, plus 100 and its 5 bonus.
            Assert.Equal("605", Money.balance.ToString());
        }

        [Fact]
        public void ADebtPaidChapterEarnsNoBonus()
        {
            PlayerProfile host = Level2(2);
            Credit(100, host);
            Fixture.Run(1);
            Assert.Empty(Paid);
            Assert.False(Plugin.Instance.BonusReady);
        }

        [Fact]
        public void ARejectedPayoutLatchesTheFault()
        {
            PlayerProfile host = Level2(bank: nameof(Refuse));
            // Refuse makes the bank reject the payout, so the store keeps the bonus marked in
            // flight and later ordinary debits are refused.
            Credit(100, host);
            Fixture.Run(1);
            Assert.Equal("LEVEL 2 bonus payment is held: The native shared bank rejected its Level 2 bonus credit.", Plugin.Instance.Status);
            Assert.True(Fixture.Store.Load(Fixture.Key, Fixture.RunId).BonusInFlight);
            Assert.False(Money.TryChangeBalance(BigNumber.FromLong(-1), host, ChangeType.Normal));
        }

        [Fact]
        public void ARejectedPayoutAtTheFinalWinLatchesTheFault()
        {
            PlayerProfile host = Level2(bank: nameof(Refuse));
            GameManager.Instance.ServerSetScene(GameState.CUTSCENE);
            Fixture.Run(1);
            Credit(100, host);
            GameManager.Instance.ServerSetCutscene(0);
            Assert.StartsWith("LEVEL 2 completion is held: ", Plugin.Instance.Status);
            Assert.False(Money.TryChangeBalance(BigNumber.FromLong(-1), host, ChangeType.Normal));
        }

        [Fact]
        public void ASmallBonusOnAHugeBankIsPaidWithoutAFault()
        {
            PlayerProfile host = Level2();
            // Even with a far larger balance, the 1000 credit earns one payment, and it neither
            // blocks bets nor leaves a bonus in flight.
            Money.SetBalance(new BigNumber(1, 16), null, ChangeType.SET_COMMAND);
            Credit(1000, host);
            Fixture.Run(1);
            Assert.Single(Paid);
            Assert.False(Plugin.Instance.BlockBet);
            Assert.False(Fixture.Store.Load(Fixture.Key, Fixture.RunId).BonusInFlight);
        }

        [Fact]
        public void TheBonusIsFivePercentOfTheRealRiseAndStaysBelowTheMaximum()
        {
            BigNumber N(long value) => BigNumber.FromLong(value);
            // These cases trace as 5% of the smaller of the first argument and the rise from the
            // second to the third. 130 − 50 = 80 gives 4, while a rise of 150 is capped at 100 and
            // gives 5. No rise, a negative first argument or NaN each give zero.
            Assert.Equal("4", Level2CashMath.Bonus(N(100), N(50), N(130)).ToString());
            Assert.Equal("5", Level2CashMath.Bonus(N(100), N(50), N(200)).ToString());
            Assert.Equal(BigNumber.Zero, Level2CashMath.Bonus(N(100), N(50), N(50)));
            Assert.Equal(BigNumber.Zero, Level2CashMath.Bonus(N(-100), N(50), N(0)));
            Assert.Equal(BigNumber.Zero, Level2CashMath.Bonus(new BigNumber(double.NaN, 0), N(50), N(150)));

            // Payable gives zero for a negative first argument, at MaxValue and at new
            // BigNumber(1, 9000). Near the top, where MaxValue less nearTop is exactly new
            // BigNumber(1, 9998), it pays that gap instead of the second argument.
            Assert.Equal("7", Level2CashMath.Payable(N(10), N(7)).ToString());
            Assert.Equal(BigNumber.Zero, Level2CashMath.Payable(N(-10), N(7)));
            Assert.Equal(BigNumber.Zero, Level2CashMath.Payable(BigNumber.MaxValue, N(7)));
            Assert.Equal(BigNumber.Zero, Level2CashMath.Payable(new BigNumber(1, 9000), N(7)));
            BigNumber nearTop = BigNumber.MaxValue - new BigNumber(1, 9998);
            Assert.Equal(new BigNumber(1, 9998), Level2CashMath.Payable(nearTop, new BigNumber(5, 9998)));

            // For the sixth argument, 1, 2 and 4 pass and 3 fails. Setting the third or fourth
            // argument to true, the second to false, or the last to NaN refuses the credit.
            Assert.True(CasinoPolicy.EligibleCredit(true, true, false, false, true, 1, 1) && CasinoPolicy.EligibleCredit(true, true, false, false, true, 2, 1) && CasinoPolicy.EligibleCredit(true, true, false, false, true, 4, 1));
            Assert.False(CasinoPolicy.EligibleCredit(true, true, false, false, true, 3, 1));
            Assert.False(CasinoPolicy.EligibleCredit(true, true, true, false, true, 1, 1));
            Assert.False(CasinoPolicy.EligibleCredit(true, true, false, true, true, 1, 1));
            Assert.False(CasinoPolicy.EligibleCredit(true, false, false, false, true, 1, 1));
            Assert.False(CasinoPolicy.EligibleCredit(true, true, false, false, true, 1, double.NaN));
        }
    }
}
