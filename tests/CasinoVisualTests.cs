/*
 * The casino visuals, through the loaded plugin with Level 2 active in CasinoScene:
 * the bonus HUD label under a challenge entry, a floor restyled and put back, the loot pools
 * swapped after a floor lookup rebuild, and Chaos Night's fresh-run help replaced on panels built
 * before and after the plugin loads. Then the branches they rest on: the HUD's fallback corner and
 * size clamp, and the remix refusing a duplicate floor or a missing pool.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Level2Casino.Tests
{
    public class CasinoVisualTests
    {
        /// <summary>
        /// Starts the plugin and beats the boss with a coin win, which ends in CasinoScene with
        /// Level 2 active.
        /// </summary>
        internal static Plugin ActiveLevel2()
        {
            Plugin plugin = Fixture.Start();
            Fixture.WinBoss(0);
            return plugin;
        }

        /// <summary>
        /// Fails the test unless the unlock is accepted, then switches Level 2 on directly instead
        /// of through a boss win.
        /// </summary>
        private static void Activate(Plugin plugin)
        {
            Assert.True(plugin.TryUnlockLevel2(true, GameManager.Instance));
            plugin.ActivateLevel2();
        }

        private static void Casino() { GameManager.Instance.ServerSetScene(GameState.RUNNING); }

        /// <summary>
        /// A child of parent at a '/' path, each missing step made on the way.
        /// </summary>
        private static GameObject Child(Transform parent, string path)
        {
            foreach (string part in path.Split('/'))
            {
                Transform next = parent.Find(part);
                // New steps are made with worldPositionStays false, so each sits at its parent's
                // origin. Existing steps are reused, so paths that share a prefix share objects.
                if (next == null) { next = new GameObject(part).transform; next.SetParent(parent, false); }
                parent = next;
            }
            return parent.gameObject;
        }

        private static MeshRenderer Surface(Transform floor, string path)
        {
            var renderer = Child(floor, path).AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Standard"));
            return renderer;
        }

        private static CasinoFloor Floor(int index, LootPool pool = null)
        {
            var floor = new GameObject("Floor " + index).AddComponent<CasinoFloor>();
            floor.floorIndex = index;
            floor.lootPool = pool;
            return floor;
        }

        private static RectTransform Entry(Vector2 size, Vector2 position)
        {
            var canvas = new GameObject("Challenges", typeof(RectTransform), typeof(Canvas));
            var entry = new GameObject("Entry", typeof(RectTransform));
            entry.transform.SetParent(canvas.transform, false);
            entry.AddComponent<ChallengeEntryUI>();
            var rect = (RectTransform)entry.transform;
            // Anchor and pivot both sit at the top-right, so anchoredPosition offsets the entry's
            // top-right corner from the canvas's own: (-20, -200) on 1920 by 1080 puts that corner
            // at 1900, 880.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1, 1);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            return rect;
        }

        private static TextMeshProUGUI Label()
        {
            // Single fails the test unless exactly one label named Bonus Status exists, inactive
            // ones included.
            return Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single(t => t.name == "Bonus Status");
        }

        private static void Place(float x, float y)
        {
            // As the first test's numbers show, the expected values are pixels from the
            // bottom-left of the screen, compared to two decimal places.
            Vector2 at = Label().rectTransform.anchoredPosition;
            Assert.Equal(x, at.x, 2);
            Assert.Equal(y, at.y, 2);
        }

        [Fact]
        public void TheBonusLabelSitsUnderAChallengeEntry()
        {
            ActiveLevel2();
            Entry(new Vector2(300, 60), new Vector2(-20, -200));
            Fixture.Run(6);
            TextMeshProUGUI label = Label();
            Assert.Equal("+5% BONUS ACTIVE", label.text);
            Assert.Equal(new Color(.88f, .98f, .79f), label.color);
            Assert.Equal(100, label.GetComponentInParent<Canvas>().sortingOrder);
            // The entry spans x 1600-1900 and y 820-880; the label's top-right goes 8 px below.
            Place(1900, 812);
            // Leaving for HOME hides the label, which is checked through the reference held above.
            GameManager.Instance.ServerSetScene(GameState.HOME);
            Fixture.Run(1);
            Assert.False(label.gameObject.activeInHierarchy);
        }

        [Fact]
        public void AFloorIsRestyledDuringLevel2AndPutBackAfter()
        {
            Plugin plugin = ActiveLevel2();
            CasinoFloor floor = Floor(1);
            MeshRenderer wall = Surface(floor.transform, "Baked_F1/Base_Model/Walls-Outer/SM_Buildings_Wall_5x3_01 (9)");
            MeshRenderer grunge = Surface(floor.transform, "Grunge");
            Light lamp = Child(floor.transform, "Lamp").AddComponent<Light>();
            Fixture.Run();
            var block = new MaterialPropertyBlock();
            wall.GetPropertyBlock(block);
            // The wall is tinted through a property block on its renderer, so its shared material
            // is left as it was. The lamp moves 62% of the way from white toward a warm colour.
            Assert.Equal(new Color(.38f, .37f, .34f), block.GetColor(Shader.PropertyToID("_BaseColor")));
            Assert.False(grunge.enabled);
            Assert.Equal(Color.Lerp(Color.white, new Color(1f, .82f, .55f), .62f), lamp.color);
            Transform gallery = floor.transform.Find("Level 2 Grand Casino Wall Gallery");
            Assert.Equal(2, gallery.childCount);
            // Holding one of the gallery's materials lets the test check later that it was
            // destroyed along with the gallery.
            Material art = gallery.GetComponentsInChildren<MeshRenderer>()[0].sharedMaterial;

            plugin.CompleteLevel2();
            Fixture.Run();
            wall.GetPropertyBlock(block);
            // Completion reverses each change. The block is emptied, grunge is enabled again and
            // the lamp returns to white, while the gallery and its material compare equal to null,
            // as destroyed Unity objects do.
            Assert.True(block.isEmpty);
            Assert.True(grunge.enabled);
            Assert.Equal(Color.white, lamp.color);
            Assert.True(gallery == null && art == null);
        }

        [Fact]
        public void ThePoolsSwapAfterARebuildOnlyDuringLevel2()
        {
            Plugin plugin = Fixture.Start();
            Fixture.Run();
            Casino();
            // Pool 0 is never handed out; pools[i] goes to the floor with index i, so each floor's
            // expected pool is found by its floorIndex.
            var pools = Enumerable.Range(0, 5).Select(i => ScriptableObject.CreateInstance<LootPool>()).ToArray();
            var floors = Enumerable.Range(1, 4).Select(i => Floor(i, pools[i])).ToArray();
            var table = Fixture.Get<Dictionary<CasinoFloor, LootPool>>(StampManager.Instance, "_lootTableByFloor");
            StampManager.Instance.RebuildFloorLookup();
            Assert.All(floors, f => Assert.Same(pools[f.floorIndex], table[f]));

            Activate(plugin);
            StampManager.Instance.RebuildFloorLookup();
            // During Level 2, floor 1 takes pool 3, floor 2 pool 4, floor 3 pool 1 and floor 4
            // pool 2, so each floor swaps with the floor two away.
            Assert.Equal(new[] { pools[3], pools[4], pools[1], pools[2] }, floors.Select(f => table[f]));
        }

        [Fact]
        public void TheFreshRunHelpIsReplacedOnPanelsBuiltBeforeAndAfterLoading()
        {
            Fixture.Start();
            ChaosNight.Plugin chaos = ChaosNight.Plugin.Instance;
            Text Help() => chaos.GetComponentsInChildren<Text>(true).Single(t => t.name == "Fresh run value help");
            Assert.Equal(Level2FreshRunCopy.Help, Help().text);
            object ui = Fixture.Get<object>(chaos, "ui");
            // BuildPanel is called through reflection to build a panel after the plugin has
            // loaded. Because Help uses Single, the check that follows also shows the rebuild
            // leaves only one help text.
            AccessTools.Method(ui.GetType(), "BuildPanel").Invoke(ui, new object[] { chaos.transform });
            Fixture.Run(1);
            Assert.Equal(Level2FreshRunCopy.Help, Help().text);
        }

        [Fact]
        public void WithNoEntryInPlaceTheLabelTakesTheSafeCornerAtAClampedSize()
        {
            ActiveLevel2();
            Screen.width = 1280; Screen.height = 720;
            Screen.safeArea = new Rect(40, 0, 1200, 700);
            // Neither entry is used: one is 900 wide at the canvas corner and the other has zero
            // size. The label therefore falls back to the safe area's top-right, at 1240, 700.
            Entry(new Vector2(900, 40), Vector2.zero);
            Entry(Vector2.zero, new Vector2(-20, -200));
            Fixture.Run();
            // 1280x720 scales by 0.667, clamped to 0.8: 24 and 215 scaled in, then 8 below.
            Assert.Equal(10.4f, Label().fontSize, 3);
            Place(1240 - 19.2f, 700 - 172 - 6.4f);
        }

        [Fact]
        public void TheRemixRefusesADuplicateFloorOrAMissingPool()
        {
            ActiveLevel2();
            var pools = Enumerable.Range(0, 5).Select(i => ScriptableObject.CreateInstance<LootPool>()).ToArray();
            var floors = Enumerable.Range(1, 4).Select(i => Floor(i, pools[i])).ToList();
            // A second floor with index 2 duplicates a floor, so the rebuild keeps each floor's
            // own pool instead of remixing.
            CasinoFloor twin = Floor(2, pools[2]);
            var table = Fixture.Get<Dictionary<CasinoFloor, LootPool>>(StampManager.Instance, "_lootTableByFloor");
            StampManager.Instance.RebuildFloorLookup();
            Assert.All(floors, f => Assert.Same(pools[f.floorIndex], table[f]));

            // Destroy takes effect at the end of the frame, so one frame runs before the next
            // rebuild.
            Object.Destroy(twin.gameObject);
            Fixture.Run(1);
            // floors[2] is the floor with index 3. With its pool set to null, the remix is refused
            // again, and every floor keeps its own pool, null included.
            floors[2].lootPool = null;
            StampManager.Instance.RebuildFloorLookup();
            Assert.All(floors, f => Assert.Same(f.lootPool, table[f]));
        }
    }
}
