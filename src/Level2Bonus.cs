/*
 * Adds an endless second level on top of the base casino game through Harmony patches, a screen
 * overlay and a Mirror message channel. A postfix on the floor lookup rebuild remixes pools while
 * the second level is active. A postfix on panel building rewrites the fresh-run help text, and
 * ApplyExisting covers a panel that was built before patching. Level2Hud and Level2Network are
 * both driven by Tick calls and read the plugin's ActiveLevel2, CoinWon and BonusReady state. The
 * network object claims its own serializers and handlers: guests send hello messages and the host
 * broadcasts numbered snapshots. Ready holds only while every peer matches versions and the latest
 * snapshot is fresh, and Dispose removes only what the object still owns.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using ChaosNight;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Level2Casino
{
    /// <summary>
    /// Runs after every rebuild of the floor lookup, so the remix follows each rebuild. With no
    /// plugin instance, or with the level inactive, the native pools are left as built.
    /// </summary>
    [HarmonyPatch(typeof(StampManager), "RebuildFloorLookup")]
    internal static class Level2FloorPoolPatch
    {
        private static void Postfix(StampManager __instance)
        {
            if (Plugin.Instance != null && Plugin.Instance.ActiveLevel2)
                Level2Floors.RemixNativePools(__instance);
        }
    }

    internal static class Level2FreshRunCopy
    {
        /// <summary>
        /// Resolved once, when the class is first used. GetType with true throws if the UI type is
        /// absent, while the FieldInfo values may be null and every use checks them.
        /// </summary>
        private static readonly Type UiType = typeof(ChaosNight.Plugin).Assembly.GetType("ChaosNight.ChaosUi", true);
        private static readonly FieldInfo Panel = AccessTools.Field(UiType, "_panelContainer");
        private static readonly FieldInfo BaseInstance = AccessTools.Field(typeof(ChaosNight.Plugin), "Instance");
        private static readonly FieldInfo BaseUi = AccessTools.Field(typeof(ChaosNight.Plugin), "ui");
        internal const string Help = "Enter cash as $1000, 1.5K or 2M. The first boss unlocks endless Level 2; late starting days remain boss-ready.";

        /// <summary>
        /// Covers a UI that exists before the patch fires by reading the static Instance and then
        /// its ui field. Does nothing if either lookup failed or the instance is null.
        /// </summary>
        internal static void ApplyExisting()
        {
            object instance = BaseInstance == null ? null : BaseInstance.GetValue(null);
            if (instance != null && BaseUi != null) Apply(BaseUi.GetValue(instance));
        }

        [HarmonyPatch]
        private static class CorrectFreshRunHelp
        {
            /// <summary>
            /// The UI type is not public, so the target is resolved by reflection as
            /// BuildPanel(Transform) when the patch is applied.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(UiType, "BuildPanel", new Type[] { typeof(Transform) });
            }

            /// <summary>
            /// Runs as a postfix, so the panel container has already been filled when Apply
            /// searches it.
            /// </summary>
            private static void Postfix(object __instance)
            {
                Apply(__instance);
            }
        }

        /// <summary>
        /// Rejects objects that are not the UI type. Includes inactive children in the search and
        /// replaces only text components named exactly as below, so every match gets the same help
        /// and a panel with no match is left alone.
        /// </summary>
        internal static void Apply(object ui)
        {
            if (Plugin.Instance == null || ui == null || Panel == null || !UiType.IsInstanceOfType(ui)) return;
            GameObject panel = Panel.GetValue(ui) as GameObject;
            if (panel == null) return;
            foreach (Text text in panel.GetComponentsInChildren<Text>(true))
                if (text != null && text.name == "Fresh run value help")
                    text.text = Help;
        }
    }

    /// <summary>
    /// Overlay label for the crew cash bonus. It is built lazily on the first visible tick and
    /// placed just below the visible challenge entries, or at a fixed corner offset when none
    /// qualify.
    /// </summary>
    internal sealed class Level2Hud : IDisposable
    {
        private readonly Plugin owner;
        private GameObject root;
        private TextMeshProUGUI label;
        private RectTransform rect;
        /// <summary>
        /// Unscaled time after which the next reposition may run.
        /// </summary>
        private float nextAnchor;
        private int previousWidth;
        private int previousHeight;
        /// <summary>
        /// Reused buffer for GetWorldCorners, whose index 0 is the bottom-left corner and index 2
        /// the top-right.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];

        internal Level2Hud(Plugin plugin)
        {
            owner = plugin;
        }

        /// <summary>
        /// Shows only in CasinoScene while level 2 is active and the coin is won. When hidden the
        /// root is deactivated, not destroyed, so later ticks reuse it.
        /// </summary>
        internal void Tick()
        {
            bool visible = owner.ActiveLevel2 && owner.CoinWon &&
                SceneManager.GetActiveScene().name == "CasinoScene";
            if (!visible)
            {
                if (root != null) root.SetActive(false);
                return;
            }
            if (root == null) Build();
            root.SetActive(true);
            label.text = owner.BonusReady ? "+5% BONUS ACTIVE" : "+5% BONUS WAITING";
            label.color = owner.BonusReady
                ? new Color(.88f, .98f, .79f)
                : new Color(1f, .82f, .52f);
            // Repositions at most every half second of unscaled time, so a paused time scale does
            // not freeze it, and also at once when the screen size changes.
            if (Time.unscaledTime >= nextAnchor || previousWidth != Screen.width || previousHeight != Screen.height)
            {
                nextAnchor = Time.unscaledTime + .5f;
                Arrange();
            }
        }

        private void Build()
        {
            // Kept across scene loads. Tick hides it outside CasinoScene instead of rebuilding it.
            root = new GameObject("Level 2 Crew Cash Bonus Indicator", typeof(RectTransform), typeof(Canvas));
            Object.DontDestroyOnLoad(root);
            var canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 100 draws it above overlay canvases that use a lower order.
            canvas.sortingOrder = 100;
            var container = new GameObject("Bonus Status", typeof(RectTransform));
            container.transform.SetParent(root.transform, false);
            label = container.AddComponent<TextMeshProUGUI>();
            label.font = TMP_Settings.defaultFontAsset;
            label.richText = false;
            label.raycastTarget = false;
            label.alignment = TextAlignmentOptions.Right;
            label.fontStyle = FontStyles.Bold;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            rect = container.GetComponent<RectTransform>();
            // Anchors at the bottom-left with a top-right pivot, so anchoredPosition names the
            // label's top-right corner in screen pixels counted from the bottom-left.
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(1f, 1f);
        }

        private void Arrange()
        {
            previousWidth = Screen.width;
            previousHeight = Screen.height;
            // Scales from a 1920x1080 reference and clamps the result. For example, 1280x720 gives
            // 0.667, which clamps to 0.8 for a 10.4 font in a 132.8x17.6 box, and 3840x2160 gives
            // 2, which clamps to 1.25.
            float ratio = Mathf.Clamp(Mathf.Min(Screen.width / 1920f, Screen.height / 1080f), .8f, 1.25f);
            label.fontSize = 13f * ratio;
            rect.sizeDelta = new Vector2(166f * ratio, 22f * ratio);
            Rect safe = Screen.safeArea;
            // Fallback position when no entry qualifies: 24 scaled pixels in from the safe area's
            // right edge and 215 below its top.
            float right = safe.xMax - 24f * ratio;
            float bottom = safe.yMax - 215f * ratio;
            bool anchored = false;
            // Across all accepted entries, bottom becomes their lowest bottom edge and right their
            // furthest right edge, so the label sits under the whole group.
            foreach (var entry in Object.FindObjectsByType<ChallengeEntryUI>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (entry == null || !entry.gameObject.activeInHierarchy) continue;
                var item = entry.transform as RectTransform;
                var canvas = entry.GetComponentInParent<Canvas>();
                if (item == null || canvas == null) continue;
                item.GetWorldCorners(corners);
                // Overlay canvases take a null camera for WorldToScreenPoint; other canvases use
                // their own world camera.
                Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                Vector2 low = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
                Vector2 high = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
                // Skips entries wider than 60% or taller than 45% of the safe area, and entries
                // with zero or inverted size, so large or collapsed rectangles cannot pull the
                // label.
                if (high.x - low.x > safe.width * .6f || high.y - low.y > safe.height * .45f ||
                    high.x <= low.x || high.y <= low.y) continue;
                if (!anchored) { bottom = low.y; right = high.x; anchored = true; }
                else { bottom = Mathf.Min(bottom, low.y); right = Mathf.Max(right, high.x); }
            }
            // Keeps the whole label inside the safe area with a 12 pixel margin. Because of the
            // top-right pivot, the minimum adds the label's own width or height.
            right = Mathf.Clamp(right, safe.xMin + rect.sizeDelta.x + 12f, safe.xMax - 12f);
            // Leaves a gap of 8 scaled pixels. For example, at ratio 1 an entry bottom of 300 puts
            // the label's top at 292 unless the clamp overrides it.
            bottom = Mathf.Clamp(bottom - 8f * ratio,
                safe.yMin + rect.sizeDelta.y + 12f, safe.yMax - 12f);
            rect.anchoredPosition = new Vector2(right, bottom);
        }

        /// <summary>
        /// Only the root is destroyed. The next visible Tick sees a null root and builds a fresh
        /// label and rect.
        /// </summary>
        public void Dispose()
        {
            if (root != null) Object.Destroy(root);
            root = null;
        }
    }

    /// <summary>
    /// Version handshake and state sync for level 2. The host keeps a per-guest record built from
    /// hello messages, and guests keep the session and sequence of the last snapshot they accepted.
    /// </summary>
    internal sealed class Level2Network : IDisposable
    {
        /// <summary>
        /// Caps the peer table, and Ready fails when the server holds more connections than this.
        /// </summary>
        private const int MaximumPeers = 6;
        /// <summary>
        /// No byte order mark, and decoding throws on invalid bytes instead of substituting
        /// characters.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private readonly Func<L2Snapshot> make;
        private readonly Action<L2Snapshot> receive;
        private readonly Action<string> log;
        private readonly Func<float> clock;
        private readonly Dictionary<int, Peer> peers = new Dictionary<int, Peer>();
        /// <summary>
        /// Holds the delegate Mirror stored for each message id, so later ticks can tell this
        /// object's handler from another's and Dispose removes only these.
        /// </summary>
        private readonly Dictionary<ushort, Delegate> serverOwned = new Dictionary<ushort, Delegate>();
        private readonly Dictionary<ushort, Delegate> clientOwned = new Dictionary<ushort, Delegate>();
        /// <summary>
        /// Mirror's static handler tables are read by reflection. A missing field leaves this null,
        /// and Handlers treats that as a conflict.
        /// </summary>
        private readonly FieldInfo serverTable =
            typeof(NetworkServer).GetField("handlers", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        private readonly FieldInfo clientTable =
            typeof(NetworkClient).GetField("handlers", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Kept as fields so reference identity can confirm that Mirror's static serializer slots
        /// still hold these exact instances.
        /// </summary>
        private readonly Action<NetworkWriter, L2Hello> helloWriter = WriteHello;
        private readonly Func<NetworkReader, L2Hello> helloReader = ReadHello;
        private readonly Action<NetworkWriter, L2Snapshot> stateWriter = WriteState;
        private readonly Func<NetworkReader, L2Snapshot> stateReader = ReadState;
        /// <summary>
        /// session is the host's id for the current server run; guestSession is the host session a
        /// guest has locked onto.
        /// </summary>
        private string session = "";
        private string guestSession = "";
        private bool conflict;
        private bool disposed;
        private bool wasServer;
        private long sequence;
        /// <summary>
        /// Starts at -1 so the first valid sequence, 1, is accepted.
        /// </summary>
        private long receivedSequence = -1;
        private float nextHello;
        private float nextState;
        /// <summary>
        /// Negative infinity makes every freshness check fail until a snapshot arrives.
        /// </summary>
        private float lastSnapshot = float.NegativeInfinity;
        private NetworkConnectionToClient host;
        private NetworkConnectionToServer client;

        internal bool HasSnapshot { get; private set; }
        internal bool GuestReady { get; private set; }

        /// <summary>
        /// Claims the four static serializer slots only if all are empty and the two message ids
        /// differ. Otherwise conflict stays set for the object's life, so Tick does nothing and
        /// Ready stays false. readTime lets the caller replace the unscaled clock.
        /// </summary>
        internal Level2Network(Func<L2Snapshot> factory, Action<L2Snapshot> received, Action<string> logger,
            Func<float> readTime = null)
        {
            make = factory;
            receive = received;
            log = logger;
            clock = readTime ?? (() => Time.unscaledTime);
            if (Writer<L2Hello>.write != null || Reader<L2Hello>.read != null ||
                Writer<L2Snapshot>.write != null || Reader<L2Snapshot>.read != null ||
                NetworkMessages.GetId<L2Hello>() == NetworkMessages.GetId<L2Snapshot>()) conflict = true;
            else
            {
                Writer<L2Hello>.write = helloWriter;
                Reader<L2Hello>.read = helloReader;
                Writer<L2Snapshot>.write = stateWriter;
                Reader<L2Snapshot>.read = stateReader;
            }
        }

        /// <summary>
        /// True only while all four slots still hold this object's delegates, so a later
        /// replacement by other code is noticed.
        /// </summary>
        private bool SerializersOwned
        {
            get
            {
                return ReferenceEquals(Writer<L2Hello>.write, helloWriter) &&
                    ReferenceEquals(Reader<L2Hello>.read, helloReader) &&
                    ReferenceEquals(Writer<L2Snapshot>.write, stateWriter) &&
                    ReferenceEquals(Reader<L2Snapshot>.read, stateReader);
            }
        }

        private float Now { get { return clock(); } }
        /// <summary>
        /// A guest defers to FreshGuest. A host needs its remembered local connection to be current
        /// and every connection authenticated, ready and with an identity. Each remote also needs a
        /// peer record for the same connection object, accepted versions and a hello within the
        /// last 10 seconds.
        /// </summary>
        internal bool Ready
        {
            get
            {
                if (disposed || conflict || !SerializersOwned) return false;
                if (!NetworkServer.active)
                    return FreshGuest(NetworkClient.isConnected, NetworkClient.ready,
                        client != null && ReferenceEquals(client, NetworkClient.connection),
                        client != null && client.isAuthenticated, Now);
                if (!wasServer || host == null || !ReferenceEquals(host, NetworkServer.localConnection) ||
                    NetworkServer.connections.Count > MaximumPeers) return false;
                foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
                {
                    if (connection == null || !connection.isAuthenticated || !connection.isReady || connection.identity == null) return false;
                    // The host's own local connection needs no handshake record.
                    if (ReferenceEquals(connection, host)) continue;
                    Peer peer;
                    if (!peers.TryGetValue(connection.connectionId, out peer) ||
                        !ReferenceEquals(peer.Connection, connection) || !peer.Accepted ||
                        Now < peer.Seen || Now - peer.Seen > 10f) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Conflict text takes precedence, and the text is empty only when Ready is true.
        /// </summary>
        internal string Status
        {
            get
            {
                if (conflict) return "LEVEL 2 network handler conflict";
                if (!Ready) return "Waiting for LEVEL 2 CASINO 0.1.7 and Chaos Night 0.6.4 on the whole crew";
                return "";
            }
        }

        /// <summary>
        /// Returns null when the field is missing or holds a different type.
        /// </summary>
        private Dictionary<ushort, NetworkMessageDelegate> Table(bool server)
        {
            FieldInfo field = server ? serverTable : clientTable;
            return field == null ? null : field.GetValue(null) as Dictionary<ushort, NetworkMessageDelegate>;
        }

        /// <summary>
        /// Registers each handler once and records the delegate Mirror actually stored. If the id
        /// is present but does not match the recorded delegate, another handler owns it and
        /// conflict is set. Running on every tick re-registers after the table has been cleared.
        /// </summary>
        private void Handlers()
        {
            if (NetworkServer.active)
            {
                Dictionary<ushort, NetworkMessageDelegate> table = Table(true);
                ushort id = NetworkMessages.GetId<L2Hello>();
                if (table == null) { conflict = true; return; }
                NetworkMessageDelegate current;
                if (table.TryGetValue(id, out current))
                {
                    Delegate owned;
                    if (!serverOwned.TryGetValue(id, out owned) || !ReferenceEquals(current, owned)) conflict = true;
                }
                else
                {
                    // The true flag has Mirror require an authenticated connection for this
                    // handler.
                    NetworkServer.RegisterHandler<L2Hello>(OnHello, true);
                    serverOwned[id] = table[id];
                }
            }
            if (NetworkClient.active)
            {
                Dictionary<ushort, NetworkMessageDelegate> table = Table(false);
                ushort id = NetworkMessages.GetId<L2Snapshot>();
                if (table == null) { conflict = true; return; }
                NetworkMessageDelegate current;
                if (table.TryGetValue(id, out current))
                {
                    Delegate owned;
                    if (!clientOwned.TryGetValue(id, out owned) || !ReferenceEquals(current, owned))
                    { conflict = true; return; }
                }
                else
                {
                    NetworkClient.RegisterHandler<L2Snapshot>(OnState, true);
                    clientOwned[id] = table[id];
                }
            }
        }

        /// <summary>
        /// Order matters: ownership checks come first, then session and connection resets,
        /// freshness expiry, and finally any send.
        /// </summary>
        internal void Tick()
        {
            if (disposed || conflict) return;
            Handlers();
            if (conflict || !SerializersOwned) { conflict = true; return; }
            float time = Now;
            // Starting or stopping the server, or a new local connection, begins a new session.
            // Peers are cleared so guests must hello again, and the sequence restarts from 1.
            if (NetworkServer.active != wasServer || !ReferenceEquals(host, NetworkServer.localConnection))
            {
                wasServer = NetworkServer.active;
                host = NetworkServer.localConnection;
                peers.Clear();
                session = Guid.NewGuid().ToString("N");
                sequence = 0;
                nextState = 0;
            }
            NetworkConnectionToServer current = NetworkClient.isConnected ? NetworkClient.connection : null;
            // A new connection clears the guest state, so sequences from the previous host's
            // session are never compared with the new one.
            if (!ReferenceEquals(client, current))
            {
                client = current;
                guestSession = "";
                receivedSequence = -1;
                HasSnapshot = GuestReady = false;
                nextHello = 0;
            }
            // GuestReady drops once 4 seconds pass without a snapshot, even before the next one
            // arrives.
            if (!NetworkClient.isConnected || time - lastSnapshot > 4f) GuestReady = false;
            // The host broadcasts every half second. A guest says hello every 2 seconds, and only
            // while connected, ready and authenticated; the host never says hello.
            if (NetworkServer.active && time >= nextState) { nextState = time + .5f; Broadcast(); }
            else if (!NetworkServer.active && NetworkClient.isConnected && NetworkClient.ready &&
                current != null && current.isAuthenticated && time >= nextHello)
            {
                nextHello = time + 2f;
                NetworkClient.Send(new L2Hello { Version = Plugin.Version, ChaosVersion = Level2Bridge.BaseVersion });
            }
        }

        /// <summary>
        /// Ignores the host's own connection and any connection that is not the current entry for
        /// its id. New peers are added until the cap is reached.
        /// </summary>
        private void OnHello(NetworkConnectionToClient connection, L2Hello message)
        {
            NetworkConnectionToClient current;
            if (disposed || conflict || !NetworkServer.active || connection == null ||
                !connection.isAuthenticated || !connection.isReady ||
                ReferenceEquals(connection, NetworkServer.localConnection) ||
                !NetworkServer.connections.TryGetValue(connection.connectionId, out current) ||
                !ReferenceEquals(current, connection)) return;
            Peer peer;
            if (!peers.TryGetValue(connection.connectionId, out peer) ||
                !ReferenceEquals(peer.Connection, connection))
            {
                if (peers.Count >= MaximumPeers) return;
                peer = new Peer { Connection = connection };
                peers[connection.connectionId] = peer;
            }
            // Allows one processed hello per second per peer. Seen is refreshed only for processed
            // hellos, and Accepted is recomputed each time, so a later mismatch revokes it.
            if (Now < peer.NextHello) return;
            peer.NextHello = Now + 1f;
            peer.Seen = Now;
            peer.Accepted = VersionsMatch(message);
        }

        /// <summary>
        /// Stops once the sequence reaches long.MaxValue, so the increment never overflows. make
        /// fills the content, and session and sequence are then overwritten.
        /// </summary>
        internal void Broadcast()
        {
            if (!NetworkServer.active || disposed || conflict || !SerializersOwned || sequence == long.MaxValue) return;
            L2Snapshot message = make();
            message.Session = session;
            message.Sequence = ++sequence;
            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, Peer> item in peers)
            {
                NetworkConnectionToClient connection;
                // Peers whose connection is gone or replaced are collected and removed after the
                // loop, since the dictionary cannot change during enumeration.
                if (!NetworkServer.connections.TryGetValue(item.Key, out connection) ||
                    !ReferenceEquals(connection, item.Value.Connection)) stale.Add(item.Key);
                else if (item.Value.Accepted && connection.isAuthenticated && connection.isReady) connection.Send(message);
            }
            foreach (int connection in stale) peers.Remove(connection);
        }

        private void OnState(L2Snapshot state)
        {
            ReceiveState(state, NetworkServer.active, NetworkClient.isConnected, NetworkClient.ready,
                client != null && ReferenceEquals(client, NetworkClient.connection),
                client != null && client.isAuthenticated, Now);
        }

        /// <summary>
        /// Both strings must match exactly.
        /// </summary>
        private static bool VersionsMatch(L2Hello message)
        {
            return message.Version == Plugin.Version && message.ChaosVersion == Level2Bridge.BaseVersion;
        }

        /// <summary>
        /// Phase 0 requires no unlock day and no coin win, and phases 1 to 3 require a positive
        /// day. For example, Phase 0 with UnlockDay 3 is rejected. Status is capped at 256
        /// characters, though the wire allows 768 bytes.
        /// </summary>
        private static bool ValidState(L2Snapshot state)
        {
            return CasinoPolicy.ValidId(state.Session) && state.Sequence > 0 && state.Phase <= (byte)CasinoPhase.Completed &&
                state.LayoutRevision == Level2FloorPlan.LayoutVersion && state.UnlockDay >= 0 &&
                (state.Phase == (byte)CasinoPhase.Original ? state.UnlockDay == 0 && !state.CoinWon : state.UnlockDay > 0) && state.Status != null && state.Status.Length <= 256;
        }

        /// <summary>
        /// The snapshot must be between 0 and 4 seconds old. For example, with lastSnapshot at 10,
        /// a now of 13.5 is fresh and 14.1 is stale.
        /// </summary>
        private bool FreshGuest(bool connected, bool ready, bool currentConnection, bool authenticated, float now)
        {
            return !disposed && !conflict && SerializersOwned && HasSnapshot && GuestReady &&
                connected && ready && currentConnection && authenticated && CasinoPolicy.ValidId(guestSession) &&
                !float.IsNaN(now) && !float.IsInfinity(now) && now >= lastSnapshot && now - lastSnapshot <= 4f;
        }

        /// <summary>
        /// Once a session is locked, other sessions are refused until the connection changes.
        /// Sequences must rise strictly, so duplicates and out-of-order snapshots are dropped.
        /// </summary>
        private bool ReceiveState(L2Snapshot state, bool isHost, bool connected, bool ready,
            bool currentConnection, bool authenticated, float now)
        {
            if (disposed || conflict || !SerializersOwned || isHost || !connected || !ready ||
                !currentConnection || !authenticated || !ValidState(state) ||
                float.IsNaN(now) || float.IsInfinity(now)) return false;
            if (guestSession.Length > 0 && guestSession != state.Session) return false;
            if (state.Sequence <= receivedSequence) return false;
            // Recorded before the callback, so a snapshot whose callback throws still consumes its
            // sequence.
            guestSession = state.Session;
            receivedSequence = state.Sequence;
            lastSnapshot = now;
            HasSnapshot = true;
            GuestReady = state.Ready;
            try { receive(state); }
            catch (Exception error)
            {
                GuestReady = false;
                if (log != null) log("LEVEL 2 snapshot callback held: " + error.GetBaseException().Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes a ushort byte count followed by the bytes. Text over max throws, so an oversized
        /// message fails to serialize.
        /// </summary>
        private static void Text(NetworkWriter writer, string text, int max)
        {
            byte[] bytes = Utf8.GetBytes(text ?? "");
            if (bytes.Length > max) throw new ArgumentException("LEVEL 2 message exceeds its bound.");
            writer.WriteUShort((ushort)bytes.Length);
            writer.WriteBytes(bytes, 0, bytes.Length);
        }

        private static string Text(NetworkReader reader, int max)
        {
            int length = reader.ReadUShort();
            // Checks the declared length against both max and the remaining bytes before reading.
            if (length > max || length > reader.Remaining) throw new System.IO.InvalidDataException("LEVEL 2 message exceeds its bound.");
            return Utf8.GetString(reader.ReadBytes(length));
        }

        private static void WriteHello(NetworkWriter w, L2Hello m) { Text(w, m.Version, 16); Text(w, m.ChaosVersion, 16); }
        private static L2Hello ReadHello(NetworkReader r) { return new L2Hello { Version = Text(r, 16), ChaosVersion = Text(r, 16) }; }
        /// <summary>
        /// The field order must match ReadState exactly, since neither side writes field tags.
        /// </summary>
        private static void WriteState(NetworkWriter w, L2Snapshot m)
        {
            Text(w, m.Session, 32); w.WriteLong(m.Sequence); w.WriteBool(m.Ready); w.WriteBool(m.CoinWon);
            w.WriteByte(m.Phase); w.WriteInt(m.UnlockDay); w.WriteInt(m.LayoutRevision); Text(w, m.Status, 768);
        }
        private static L2Snapshot ReadState(NetworkReader r)
        {
            return new L2Snapshot { Session = Text(r, 32), Sequence = r.ReadLong(), Ready = r.ReadBool(),
                CoinWon = r.ReadBool(), Phase = r.ReadByte(), UnlockDay = r.ReadInt(),
                LayoutRevision = r.ReadInt(), Status = Text(r, 768) };
        }

        /// <summary>
        /// Safe to call twice. Handlers and serializer slots are cleared only while they still hold
        /// this object's delegates.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            HasSnapshot = GuestReady = false;
            foreach (KeyValuePair<ushort, Delegate> item in serverOwned) Remove(Table(true), item);
            foreach (KeyValuePair<ushort, Delegate> item in clientOwned) Remove(Table(false), item);
            if (ReferenceEquals(Writer<L2Hello>.write, helloWriter)) Writer<L2Hello>.write = null;
            if (ReferenceEquals(Reader<L2Hello>.read, helloReader)) Reader<L2Hello>.read = null;
            if (ReferenceEquals(Writer<L2Snapshot>.write, stateWriter)) Writer<L2Snapshot>.write = null;
            if (ReferenceEquals(Reader<L2Snapshot>.read, stateReader)) Reader<L2Snapshot>.read = null;
        }

        /// <summary>
        /// Removes the entry only when the table still maps the id to the recorded delegate.
        /// </summary>
        private static void Remove(Dictionary<ushort, NetworkMessageDelegate> table,
            KeyValuePair<ushort, Delegate> entry)
        {
            NetworkMessageDelegate current;
            if (table != null && table.TryGetValue(entry.Key, out current) && ReferenceEquals(current, entry.Value))
                table.Remove(entry.Key);
        }

        /// <summary>
        /// One record per remote connection id. Connection is kept so a reused id on a new
        /// connection object is not trusted.
        /// </summary>
        private sealed class Peer
        {
            public NetworkConnectionToClient Connection;
            public bool Accepted;
            public float Seen;
            public float NextHello;
        }
    }
}
