/*
 * Adds a second casino chapter after the first boss. Level2BossSigns puts two notice boards into
 * the win scene beside the coin-flip and pay-debt anchors, and rewrites their text each frame from
 * the owner's chapter flags. Level2Bridge refuses to start unless the base plugin and game
 * assemblies match pinned SHA-256 hashes. It then reaches the base plugin's private members
 * through reflection. CasinoState moves forward one way through phases via CasinoPolicy, and each
 * step raises Revision. Level2CashMath bounds the 5% crew cash bonus and any grant so that no
 * balance overflows.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using ChaosNight;
using ChaosNight.Core;
using HarmonyLib;
using Mirror;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Level2Casino
{
    /// <summary>
    /// Owns the two notice boards for the current scene. Tick must be called repeatedly, and
    /// Dispose stops it for good and destroys the boards.
    /// </summary>
    internal sealed class Level2BossSigns : IDisposable
    {
        private readonly Plugin owner; private readonly Action<string> log;
        private GameObject coinRoot, debtRoot; private TextMeshPro coinText, debtText;
        private float nextFind; private bool disposed;
        /// <summary>
        /// Starts at -1 so the first Tick always sees a scene change and resets.
        /// </summary>
        private int sceneHandle = -1;
        internal Level2BossSigns(Plugin plugin, Action<string> logger) { owner = plugin; log = logger; }
        internal void Tick()
        {
            if (disposed) return;
            var scene = SceneManager.GetActiveScene();
            // A new scene handle drops boards that belonged to the old scene and sets nextFind to
            // 0, so the search runs on this same call.
            if (scene.handle != sceneHandle) { Clear(); sceneHandle = scene.handle; nextFind = 0; }
            if (scene.name != "WinStateScene") return;
            if (coinRoot == null || debtRoot == null)
            {
                // The hierarchy search runs at most once per second of unscaled time, so it still
                // runs while timeScale is 0. Each anchor is retried until it is found,
                // independently of the other.
                if (Time.unscaledTime >= nextFind)
                {
                    nextFind = Time.unscaledTime + 1f;
                    var flip = FindAnchor(scene, "DebtZoneCoinFlip"); var pay = FindAnchor(scene, "DebtZonePayDebt");
                    if (coinRoot == null && flip != null) coinRoot = Create(flip, "Coin Flip", out coinText);
                    if (debtRoot == null && pay != null) debtRoot = Create(pay, "Pay Debt", out debtText);
                }
            }
            // Active or completed wins over everything, and the unlocked outcome text appears only
            // while unlocked and not yet active. If neither applies, each board falls back to its
            // own option's pitch.
            bool bossCompleted = owner.ActiveLevel2 || owner.CompletedLevel2;
            string revealed = owner.Level2Unlocked && !owner.ActiveLevel2
                ? owner.CoinWon
                    ? "LEVEL 2 CASINO UNLOCKED\nCOIN FLIP WON\n+5% CREW CASH BONUS\nACTIVE THROUGHOUT LEVEL 2"
                    : "LEVEL 2 CASINO UNLOCKED\nDEBT PAID\nSTANDARD CREW CASH\nCONTINUE TO LEVEL 2" : null;
            Set(coinText, bossCompleted ? "LEVEL 2 CASINO\nFIRST BOSS COMPLETED\nENDLESS PLAY UNLOCKED\nCONTINUE WITH YOUR CREW" : revealed ??
                "LEVEL 2 CASINO\nWIN THE COIN FLIP\n+5% ON NEW CREW CASH\nTHROUGHOUT LEVEL 2");
            Set(debtText, bossCompleted ? "LEVEL 2 CASINO\nFIRST BOSS COMPLETED\nENDLESS PLAY UNLOCKED\nCONTINUE WITH YOUR CREW" : revealed ??
                "LEVEL 2 CASINO\nPAY YOUR DEBT TO ADVANCE\nSTANDARD CREW CASH\nNO COIN FLIP BONUS");
        }
        /// <summary>
        /// Walks every root, including inactive children, and returns the first Transform whose
        /// name matches exactly. It returns null if none matches, and Tick retries on its next
        /// search.
        /// </summary>
        private static Transform FindAnchor(Scene scene, string name)
        {
            var roots = scene.GetRootGameObjects();
            for (int r = 0; r < roots.Length; r++)
            {
                var all = roots[r].GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < all.Length; i++) if (all[i].name == name) return all[i];
            }
            return null;
        }
        /// <summary>
        /// Builds a root parented to the anchor at a fixed local offset, holding a thin cube board
        /// and a TextMeshPro label. It returns the root and hands the label back through text.
        /// </summary>
        private GameObject Create(Transform anchor, string option, out TextMeshPro text)
        {
            var root = new GameObject("Level 2 Casino " + option + " Notice"); root.transform.SetParent(anchor, false);
            root.transform.localPosition = new Vector3(0, 2.1f, -3.65f); root.transform.localRotation = Quaternion.identity;
            var board = GameObject.CreatePrimitive(PrimitiveType.Cube); board.name = "Notice Board"; board.transform.SetParent(root.transform, false);
            board.transform.localScale = new Vector3(2.1f, 1.18f, .045f); var collider = board.GetComponent<Collider>();
            // The collider is removed so the board has no physics presence beside the native
            // choice.
            if (collider != null) UnityEngine.Object.Destroy(collider);
            Material nativeSurface = null;
            // Borrows the first material under the anchor that does not belong to a TextMeshPro
            // mesh, so the board matches the scene's shading. If none is found, it uses the URP
            // Lit shader, then Standard.
            foreach (var renderer in anchor.GetComponentsInChildren<Renderer>(true))
                if (renderer != null && renderer.sharedMaterial != null && !(renderer is MeshRenderer && renderer.GetComponent<TextMeshPro>() != null)) { nativeSurface = renderer.sharedMaterial; break; }
            var surface = nativeSurface != null ? new Material(nativeSurface) :
                new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"));
            surface.name = "Level2 Casino Boss Notice Surface";
            // Both the URP and built-in colour properties are set, because only one of them exists
            // depending on the shader.
            if (surface.HasProperty("_BaseColor")) surface.SetColor("_BaseColor", new Color(.025f, .033f, .038f));
            if (surface.HasProperty("_Color")) surface.SetColor("_Color", new Color(.025f, .033f, .038f));
            // The copied material is handed to Level2BossNoticeMaterial, which destroys it along
            // with the root. A material created with new is not freed when its GameObject is
            // destroyed.
            board.GetComponent<Renderer>().sharedMaterial = surface; root.AddComponent<Level2BossNoticeMaterial>().Material = surface;
            var textObject = new GameObject("Lettering"); textObject.transform.SetParent(root.transform, false);
            // The lettering sits just in front of the board's face and is turned 180 degrees about
            // Y.
            textObject.transform.localPosition = new Vector3(0, 0, .029f); textObject.transform.localRotation = Quaternion.Euler(0, 180, 0);
            // Rich text is off, so the board copy is shown literally.
            text = textObject.AddComponent<TextMeshPro>(); text.font = TMP_Settings.defaultFontAsset; text.richText = false;
            text.fontSize = 4.6f; text.alignment = TextAlignmentOptions.Center; text.color = Color.white;
            text.rectTransform.sizeDelta = new Vector2(1.96f, 1.06f);
            text.enableAutoSizing = true; text.fontSizeMin = 3.2f; text.fontSizeMax = 4.6f;
            if (log != null) log("Physical boss notice created beside native " + option + " choice.");
            return root;
        }
        /// <summary>
        /// Text is assigned only when it differs, so calling this every frame does not regenerate
        /// the text mesh.
        /// </summary>
        private static void Set(TextMeshPro text, string copy) { if (text != null && text.text != copy) text.text = copy; }
        /// <summary>
        /// Destroying each root also removes its children and triggers the material cleanup.
        /// </summary>
        private void Clear() { if (coinRoot != null) UnityEngine.Object.Destroy(coinRoot); if (debtRoot != null) UnityEngine.Object.Destroy(debtRoot); coinRoot = debtRoot = null; coinText = debtText = null; }
        public void Dispose() { disposed = true; Clear(); }
    }

    internal sealed class Level2BossNoticeMaterial : MonoBehaviour
    {
        internal Material Material;
        /// <summary>
        /// Releases the material instance that Create made for this board.
        /// </summary>
        private void OnDestroy() { if (Material != null) UnityEngine.Object.Destroy(Material); }
    }

    /// <summary>
    /// Ties the chapter to the base plugin's private engine and rules and to the game's save data.
    /// </summary>
    internal sealed class Level2Bridge
    {
        internal const string BaseGuid = "co.quasaza.gwyf.chaosnight", BaseVersion = "0.6.4", BaseHash = "ac5eaef7484574d551599719e146afea86e95f12f0a57c804b33b95b6980e492", PoliceVersion = "0.5.2", PoliceHash = "88e24c1d5131b15c2b5fe8f93a6a22277713c04b48abede69d8133584a0c544c", GameHash = "f2147868930f1fc9df3489ef89339759f7eeb8a92c270bec094a4ece6dd2935b";
        private readonly object plugin; private readonly FieldInfo engine;
        private readonly MethodInfo allowed, restoreTarget, readRules;
        private string cachedSaveName, cachedSaveKey; private int cachedSeed;
        internal Level2Bridge()
        {
            BepInEx.PluginInfo info;
            // The plugin must be loaded under the GUID with exactly BaseVersion. The assembly
            // hashes are checked next, and any mismatch throws and stops construction.
            if (!Chainloader.PluginInfos.TryGetValue(BaseGuid, out info) || info.Instance == null || info.Metadata.Version.ToString() != BaseVersion) throw new InvalidOperationException("LEVEL 2 CASINO requires Chaos Night 0.6.4 on every player.");
            plugin = info.Instance;
            if (FileHash(plugin.GetType().Assembly.Location) != BaseHash || FileHash(typeof(GameManager).Assembly.Location) != GameHash)
                throw new InvalidOperationException("LEVEL 2 CASINO's reviewed Chaos/game dependency differs from the installed build.");
            engine = AccessTools.Field(plugin.GetType(), "engine"); allowed = AccessTools.Method(plugin.GetType(), "NativeFeaturesAllowed");
            restoreTarget = AccessTools.Method(plugin.GetType(), "RestoreNativeTarget", new[] { typeof(GameManager) });
            readRules = AccessTools.Method(plugin.GetType(), "ReadRules", Type.EmptyTypes);
            // The static SaveDataField and ManagerField are already set when this check runs,
            // because static initialisers finish before the first constructor call.
            if (engine == null || allowed == null || restoreTarget == null || readRules == null || SaveDataField == null || ManagerField == null) throw new InvalidOperationException("LEVEL 2 CASINO could not resolve its native/Chaos integration.");
        }
        internal static void VerifyOptionalPolice(BepInEx.PluginInfo info)
        {
            if (info == null || info.Instance == null || info.Metadata.Version.ToString() != PoliceVersion || FileHash(info.Instance.GetType().Assembly.Location) != PoliceHash) throw new InvalidOperationException("This candidate requires the reviewed It's the police! 0.5.2 DLL. Use matching reviewed bytes or remove the optional addon.");
        }
        /// <summary>
        /// Returns the file's SHA-256 digest as lowercase hex without separators. BitConverter's
        /// "AB-CD" becomes "abcd", which matches the form of the pinned constants.
        /// </summary>
        private static string FileHash(string path) { using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        internal bool Allowed { get { return (bool)allowed.Invoke(plugin, null); } }
        internal void PrepareChapter(GameManager manager) { restoreTarget.Invoke(plugin, new object[] { manager }); }
        internal string RunId
        {
            get
            {
                // Returns "" when the engine or its state is missing. An existing eight-hex run id
                // is used as it is. Otherwise one is derived from the engine's id, random state
                // and round together with the save seed and rules seed.
                var baseEngine = engine.GetValue(plugin) as Engine;
                if (baseEngine == null || baseEngine.State == null) return "";
                if (CasinoPolicy.ValidRunId(baseEngine.State.RunId)) return baseEngine.State.RunId;
                var save = SaveData; var rules = readRules.Invoke(plugin, null) as Rules;
                return save == null || rules == null ? "" : Level2StoryPolicy.ResolveRunId(baseEngine.State.RunId, baseEngine.State.RandomState,
                    baseEngine.State.Round, save.seed, rules.Seed);
            }
        }
        private static readonly FieldInfo SaveDataField = AccessTools.Field(typeof(SaveManager), "currentSaveData"), ManagerField = AccessTools.Field(typeof(GameManager), "_instance");
        /// <summary>
        /// Returns null when no SaveManager instance exists.
        /// </summary>
        internal static SaveData SaveData { get { return Extensions.NetworkSingleton<SaveManager>.Instance == null ? null : SaveDataField.GetValue(Extensions.NetworkSingleton<SaveManager>.Instance) as SaveData; } }
        internal static GameManager Manager { get { return ManagerField.GetValue(null) as GameManager; } }
        internal string SaveKey
        {
            get
            {
                var data = SaveData; if (data == null || string.IsNullOrEmpty(data.saveName)) return "";
                // The hash is recomputed only when the save name or seed changes. For example,
                // save "slot" with seed 42 hashes "slot:42". Invariant culture keeps seeds such as
                // -7 formatted the same everywhere.
                if (cachedSaveName != data.saveName || cachedSeed != data.seed || cachedSaveKey == null)
                {
                    cachedSaveName = data.saveName; cachedSeed = data.seed;
                    cachedSaveKey = Level2Store.Hash(data.saveName + ":" + data.seed.ToString(CultureInfo.InvariantCulture));
                }
                return cachedSaveKey;
            }
        }
    }

    /// <summary>
    /// Persisted chapter record. CasinoPolicy.Valid must accept it before any transition applies.
    /// </summary>
    [Serializable]
    internal sealed class CasinoState
    {
        public int Schema = 1;
        public string RunId = "";
        public string SaveKey = "";
        public CasinoPhase Phase;
        public bool CoinWon, BonusInFlight;
        public int UnlockDay, LayoutRevision = Level2FloorPlan.LayoutVersion;
        public long Revision;
    }

    internal static class CasinoPolicy
    {
        internal const double BonusRate = .05;
        /// <summary>
        /// Accepts exactly eight characters from 0–9 and lowercase a–f, so "00ab12ff" passes and
        /// "00AB12FF" fails.
        /// </summary>
        internal static bool ValidRunId(string id) { if (id == null || id.Length != 8) return false; foreach (var c in id) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false; return true; }
        internal static bool ValidId(string id) { if (id == null || id.Length != 32) return false; foreach (var c in id) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false; return true; }
        /// <summary>
        /// Phase must be 0–3 and LayoutRevision must equal the current layout. Phase value 0
        /// requires no coin win and unlock day 0, while any other phase needs a positive unlock
        /// day. BonusInFlight is allowed only while Active with a coin win.
        /// </summary>
        internal static bool Valid(CasinoState s) { return s != null && s.Schema == 1 && ValidRunId(s.RunId) && s.SaveKey != null && s.SaveKey.Length == 64 &&
            s.Phase >= CasinoPhase.Original && s.Phase <= CasinoPhase.Completed && s.LayoutRevision == Level2FloorPlan.LayoutVersion && s.UnlockDay >= 0 && s.Revision >= 0 &&
            (s.Phase == CasinoPhase.Original ? !s.CoinWon && s.UnlockDay == 0 : s.UnlockDay > 0) && (!s.BonusInFlight || (s.Phase == CasinoPhase.Active && s.CoinWon)); }
        /// <summary>
        /// The phases only move forward: Original to Pending to Active to Completed. Each step
        /// refuses invalid state or the wrong starting phase, and refuses a Revision already at
        /// long.MaxValue so the increment cannot overflow.
        /// </summary>
        internal static bool Unlock(CasinoState s, bool coinWon, int day)
        { if (!Valid(s) || s.Phase != CasinoPhase.Original || day < 1 || s.Revision == long.MaxValue) return false; s.Phase = CasinoPhase.Pending; s.CoinWon = coinWon; s.UnlockDay = day; s.Revision++; return true; }
        internal static bool Activate(CasinoState s) { if (!Valid(s) || s.Phase != CasinoPhase.Pending || s.Revision == long.MaxValue) return false; s.Phase = CasinoPhase.Active; s.Revision++; return true; }
        /// <summary>
        /// Completion is refused while a bonus payment is still in flight.
        /// </summary>
        internal static bool Complete(CasinoState s) { if (!Valid(s) || s.Phase != CasinoPhase.Active || s.Revision == long.MaxValue || s.BonusInFlight) return false; s.Phase = CasinoPhase.Completed; s.Revision++; return true; }
        /// <summary>
        /// Credit qualifies only for a coin-win active chapter that is not restoring or already
        /// paying a bonus. The change must be accepted, its amount must be a finite positive
        /// mantissa, and its change type must be 1, 2 or 4.
        /// </summary>
        internal static bool EligibleCredit(bool active, bool coinWon, bool restoring, bool payingBonus, bool accepted, int changeType, double mantissa)
        { return active && coinWon && !restoring && !payingBonus && accepted && mantissa > 0 && !double.IsNaN(mantissa) && !double.IsInfinity(mantissa) && (changeType == 1 || changeType == 2 || changeType == 4); }
        internal static string Outcome(bool coinWon) { return coinWon ? "COIN FLIP WON\nCREW CASH BONUS +5% THROUGHOUT LEVEL 2" : "DEBT PAID\nSTANDARD CREW CASH REWARDS"; }
    }

    internal static class Level2ChapterIdentity
    {
        /// <summary>
        /// Returns "" for mismatched or invalid state, and "native" before unlock. After unlock it
        /// returns a hash of save key, run id and unlock day, so the same run unlocked on another
        /// day gets a different key.
        /// </summary>
        internal static string Key(CasinoState state, bool matching)
        {
            if (!matching || !CasinoPolicy.Valid(state)) return "";
            return state.Phase == CasinoPhase.Original ? "native" : Level2Store.Hash("level2:" + state.SaveKey + ":" + state.RunId + ":" + state.UnlockDay.ToString(CultureInfo.InvariantCulture));
        }
    }

    internal static class Level2CashMath
    {
        /// <summary>
        /// Compares the raw mantissa and exponent, not BigNumber's own equality.
        /// </summary>
        internal static bool RawEqual(BigNumber a, BigNumber b) { return a.Mantissa == b.Mantissa && a.Exponent == b.Exponent; }
        /// <summary>
        /// Pays 5% of the real increase, capped at the requested amount. For example, requested
        /// 100, before 50, after 130 gives 80 and a bonus of 4. If after were 200, the increase of
        /// 150 is capped to 100 and the bonus is 5. Non-finite results give zero.
        /// </summary>
        internal static BigNumber Bonus(BigNumber requested, BigNumber before, BigNumber after) { if (requested <= BigNumber.Zero || double.IsNaN(requested.Mantissa) || double.IsInfinity(requested.Mantissa)) return BigNumber.Zero; var actual = after - before; if (actual <= BigNumber.Zero) return BigNumber.Zero; if (actual > requested) actual = requested; var bonus = actual * CasinoPolicy.BonusRate; return bonus > BigNumber.Zero && !double.IsNaN(bonus.Mantissa) && !double.IsInfinity(bonus.Mantissa) ? bonus : BigNumber.Zero; }
        internal static BigNumber Payable(BigNumber balance, BigNumber desired)
        {
            // Gives nothing for a negative balance or a balance already at MaxValue.
            if (desired <= BigNumber.Zero || balance < BigNumber.Zero || balance >= BigNumber.MaxValue) return BigNumber.Zero;
            var room = BigNumber.MaxValue - balance; var grant = desired > room ? room : desired;
            // The grant is clamped to the room left below MaxValue. It becomes zero if adding it
            // leaves the raw balance unchanged, as when a tiny grant is lost against a huge
            // balance.
            return grant > BigNumber.Zero && !RawEqual(balance + grant, balance) ? grant : BigNumber.Zero;
        }
    }

    internal static class Level2FloorPlan
    {
        internal const int LayoutVersion = 1;
        /// <summary>
        /// Swaps floors 1 with 3 and 2 with 4. Any other floor maps to itself.
        /// </summary>
        internal static int SourcePool(int targetFloor)
        {
            switch (targetFloor)
            {
                case 1: return 3;
                case 2: return 4;
                case 3: return 1;
                case 4: return 2;
                default: return targetFloor;
            }
        }
        internal static string Name(int floor)
        { switch (floor) { case 1: return "Grand Casino"; case 2: return "Neon Arcade"; case 3: return "Garden Lounge"; case 4: return "Vault Floor"; default: return ""; } }
    }
}
