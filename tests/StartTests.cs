/*
 * The start, in front of the pin and behind it, its holds, and the teardown.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace Level2Casino.Tests
{
    public class StartTests
    {
        /// <summary>
        /// True when any patched method lists the plugin's Guid among its owners.
        /// </summary>
        private static bool Patched() { return Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)); }
        /// <summary>
        /// Turns the game's endless setting on and reads the derived rules back, so true means
        /// nothing overrides the default.
        /// </summary>
        private static bool EndlessByDefault()
        {
            var settings = UnityEngine.Resources.Load<GameSettings>("GameSettings");
            settings.endlessMode = true;
            return SaveGameRules.FromGameSettings(settings).endlessMode;
        }

        [Fact]
        public void InFrontOfThePinTheStartHoldsWithNoPatch()
        {
            // Without the pin the hash check fails: the start is logged as held, nothing is
            // patched and the endless default passes through.
            Fixture.Start(pinned: false);
            Assert.True(Fixture.Logged("LEVEL 2 CASINO could not initialize: LEVEL 2 CASINO's reviewed Chaos/game dependency differs from the installed build."));
            Assert.False(Patched());
            Assert.True(EndlessByDefault());
        }

        [Fact]
        public void BehindThePinThePluginLoadsAndItsPatchesReachIt()
        {
            Fixture.Start();
            Assert.True(Fixture.Logged("LEVEL 2 CASINO 0.1.7 loaded."));
            // Behind the pin, the loaded plugin forces endless off in the derived rules.
            Assert.False(EndlessByDefault());
        }

        [Fact]
        public void WithoutChaosNightTheStartHolds()
        {
            Fixture.Start(chaos: false);
            Assert.True(Fixture.Logged("LEVEL 2 CASINO could not initialize: LEVEL 2 CASINO requires Chaos Night 0.6.4 on every player."));
            Assert.False(Patched());
        }

        /// <summary>
        /// Carries the police add-on's GUID but version 0.5.1; it is loaded before the plugin,
        /// which asks for 0.5.2.
        /// </summary>
        [BepInPlugin("co.quasaza.gwyf.itsthepolice", "Police add-on", "0.5.1")]
        private sealed class OtherPoliceBuild : BaseUnityPlugin { }

        [Fact]
        public void AnUnreviewedPoliceAddOnHolds()
        {
            Fixture.Start(before: typeof(OtherPoliceBuild));
            Assert.True(Fixture.Logged("requires the reviewed") && Fixture.Logged("0.5.2 DLL. Use matching reviewed bytes or remove the optional addon."));
            Assert.False(Patched());
        }

        [Fact]
        public void DestroyingThePluginUndoesItsPatches()
        {
            Fixture.Start();
            Assert.True(Patched());
            // Destroying the manager object tears the plugin down, and one frame later its
            // patches, its instance and the endless override are all gone.
            UnityEngine.Object.Destroy(Chainloader.ManagerObject);
            Fixture.Run(1);
            Assert.False(Patched());
            Assert.Null(Plugin.Instance);
            Assert.True(EndlessByDefault());
        }
    }
}
