/*
 * Keeps a list of the lifts the local player placed and coordinates dismantling them between
 * server and clients through routed RPCs. On a client, Refresh or Dismantle sends a request to the
 * server. The server's Update walks a snapshot of every ZDO, at most 1024 per frame, grouping lift
 * bases and their member pieces by key, then either replies with the list or prepares a removal.
 * Removal runs in two phases: the base's owner confirms and locks the lift, then each piece's
 * owner is asked in turn to remove its piece, with deadlines, keep-alive touches and cancellation.
 * Static Entries, Message, Searching and Revision are what a reader polls, and all state resets
 * when ZDOMan.instance changes.
 */
namespace DynamicPlatforms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// One component is expected per game; Awake publishes it as Instance, and the static entry points
/// do nothing while Instance is missing.
/// </summary>
internal sealed class LiftRegistry : MonoBehaviour {
    /// <summary>
    /// The same four names are registered on every peer, so server and client must agree on them
    /// and on the payload types given at registration.
    /// </summary>
    private const string ListRequest = "DP_YourLifts_Request", ListReply = "DP_YourLifts_Reply", DeleteRequest = "DP_YourLifts_Delete", Notice = "DP_YourLifts_Notice";
    /// <summary>
    /// Reflected private table of all ZDOs by id; if the lookup fails, BeginScan returns null
    /// without telling the requester.
    /// </summary>
    private static readonly FieldInfo Objects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
    /// <summary>
    /// Reflected lookup of the server's peer id; ServerPeerId falls back to 0 when it or the RPC
    /// instance is missing, and callers treat 0 as no connection.
    /// </summary>
    private static readonly MethodInfo ServerPeer = AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");
    /// <summary>
    /// Server side: time of each sender's last accepted scan, used for the two-second refresh
    /// throttle.
    /// </summary>
    private readonly Dictionary<long, float> serverRequests = new();
    private readonly List<Scan> scans = new();
    private readonly List<Removal> removals = new();
    /// <summary>
    /// Senders who should receive an updated list once a removal ends; Update serves one of them
    /// per frame whenever no scan is running.
    /// </summary>
    private readonly HashSet<long> completedRefreshes = new();
    internal static readonly List<Entry> Entries = new();
    internal static string Message { get; private set; } = "Refresh to find your lifts.";
    internal static LiftRegistry? Instance { get; private set; }
    /// <summary>
    /// Incremented after most changes to Entries, Message or Searching so readers can tell when to
    /// redraw; Mark changes Message without incrementing it.
    /// </summary>
    internal static int Revision { get; private set; }
    internal static bool Searching { get; private set; }
    private ZRoutedRpc? registered;
    private ZDOMan? world;
    private float requestTime;
    /// <summary>
    /// The single temporary map marker; Mark removes it before adding a new one.
    /// </summary>
    private Minimap.PinData? pin;

    internal sealed class Entry {
        /// <summary>
        /// Filled in from the server reply; Ready is true when the base has an owner, and Building
        /// comes from the base's dp_build flag.
        /// </summary>
        internal ZDOID Id; internal string Key = ""; internal Vector3 Position; internal int Floors, Pieces; internal bool Loaded, Ready, Building;
        /// <summary>
        /// For example, Key "abcdef123456" gives "Lift abcdef12"; a key shorter than eight
        /// characters falls back to the ZDOID text.
        /// </summary>
        internal string Title => "Lift " + (Key.Length >= 8 ? Key.Substring(0, 8) : Id.ToString());
    }

    private static long ServerPeerId => ZRoutedRpc.instance != null && ServerPeer != null ? (long)ServerPeer.Invoke(ZRoutedRpc.instance, null) : 0L;

    private void Awake() => Instance = this;

    private void Update() {
        // Another world instance means all lists, scans, removals and markers belong to the old
        // world, so they are discarded.
        if (world != ZDOMan.instance) {
            world = ZDOMan.instance;
            Entries.Clear();
            scans.Clear();
            removals.Clear();
            serverRequests.Clear();
            completedRefreshes.Clear();
            ResetRemoteRemoval();
            Searching = false;
            Revision++;
            Message = "Refresh to find your lifts.";
            pin = null;
        }
        // Handlers are registered again whenever a new ZRoutedRpc instance appears, so a reconnect
        // gets fresh routes.
        if (ZRoutedRpc.instance != null && registered != ZRoutedRpc.instance) {
            registered = ZRoutedRpc.instance;
            registered.Register(ListRequest, new System.Action<long>(OnListRequest));
            registered.Register<ZPackage>(ListReply, new System.Action<long, ZPackage>(OnListReply));
            registered.Register<ZDOID, int>(DeleteRequest, new System.Action<long, ZDOID, int>(OnDeleteRequest));
            registered.Register<string>(Notice, new System.Action<long, string>(OnNotice));
            RegisterRemovalRoutes();
        }
        // Client-side guard: if no reply or notice arrives within 30 seconds of Refresh, Searching
        // is cleared.
        if (Searching && Time.unscaledTime > requestTime + 30f) { Searching = false; Message = "Lift search timed out. Try Refresh."; Revision++; }
        TickLocalRemoval();
        // Everything below runs only on the server.
        if (!ZNet.instance || !ZNet.instance.IsServer()) return;
        foreach (var scan in scans.ToArray()) {
            // Limits work to 1024 ZDOs per frame; a snapshot of 2500 takes three frames, of 1024,
            // 1024 and 452.
            var count = System.Math.Min(scan.Cursor + 1024, scan.Snapshot.Length);
            while (scan.Cursor < count) {
                var zdo = scan.Snapshot[scan.Cursor++];
                if (zdo == null || !zdo.IsValid()) continue;
                // Lift bases are recognized by prefab hash; their pieces are found separately
                // through the dp_lift value.
                if (zdo.GetPrefab() == "DP_LiftPlatform".GetStableHashCode()) scan.Lifts.Add(zdo);
                // Pieces are grouped by their dp_lift key; MembersOf later matches a base's dp_key
                // against these groups.
                var key = zdo.GetString("dp_lift", "");
                if (key.Length != 0) {
                    if (!scan.Members.TryGetValue(key, out var zdos)) scan.Members[key] = zdos = new List<ZDO>();
                    zdos.Add(zdo);
                }
            }
            // A finished scan is a list request when ConfirmedCount is negative and a dismantle
            // request otherwise.
            if (scan.Cursor >= scan.Snapshot.Length) {
                scans.Remove(scan);
                if (scan.ConfirmedCount < 0) ReplyList(scan); else PrepareRemoval(scan);
            }
        }
        // Iterates a copy because TickRemoval can remove entries from removals.
        foreach (var removal in removals.ToArray()) TickRemoval(removal);
        // After a removal ends, its requester gets a fresh scan; completionRefresh skips the
        // throttle so the update is not refused.
        if (scans.Count == 0 && completedRefreshes.Count > 0) {
            var sender = completedRefreshes.First();
            completedRefreshes.Remove(sender);
            BeginScan(sender, -1, default, true);
        }
    }

    private static long SenderPlayer(long sender) => DynamicMotionShared.MotionAuthority.PlayerId(sender);

    /// <summary>
    /// Starts a server scan for a sender; only one scan may run at a time, and refusals are
    /// reported back with Tell.
    /// </summary>
    private Scan? BeginScan(long sender, int confirmedCount = -1, ZDOID id = default, bool completionRefresh = false) {
        var player = SenderPlayer(sender);
        if (player == 0) {
            if (ZNet.instance && ZNet.instance.IsServer()) Tell(sender, "Your character is not ready on the server. Wait until you have spawned, then try again.");
            return null;
        }
        if (Objects == null || world == null) return null;
        if (scans.Count > 0) { Tell(sender, "A lift search is already running. Try Refresh in a moment."); return null; }
        if (!completionRefresh && serverRequests.TryGetValue(sender, out var last) && Time.unscaledTime < last + 2f) { Tell(sender, "Wait a moment before refreshing."); return null; }
        // The table values are copied with ToArray, so the multi-frame scan walks a fixed snapshot
        // even as the world changes.
        if (Objects.GetValue(world) is not Dictionary<ZDOID, ZDO> objects) { Tell(sender, "Saved lift catalogue is unavailable."); return null; }
        // The throttle timestamp is recorded only once a scan has actually been accepted.
        serverRequests[sender] = Time.unscaledTime;
        var scan = new Scan { Sender = sender, Player = player, ConfirmedCount = confirmedCount, DeleteId = id, Snapshot = objects.Values.ToArray() };
        scans.Add(scan); return scan;
    }

    private void OnListRequest(long sender) => BeginScan(sender);
    private void OnDeleteRequest(long sender, ZDOID id, int confirmedCount) {
        // A negative count would mark the scan as a list request, so it is dropped here.
        if (confirmedCount < 0) return;
        BeginScan(sender, confirmedCount, id);
    }

    internal static void Refresh() {
        if (!Instance || ZRoutedRpc.instance == null || !Player.m_localPlayer) return;
        // With no server peer the search cannot start, so the UI state is reset at once.
        var peer = ServerPeerId; if (peer == 0) { Searching = false; Message = "The server connection is unavailable. Try Refresh."; Revision++; return; }
        Searching = true; Instance.requestTime = Time.unscaledTime; Message = "Looking for your placed lifts…";
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, ListRequest);
    }

    internal static void Dismantle(Entry? entry) {
        if (!Instance || ZRoutedRpc.instance == null || entry == null) return;
        var peer = ServerPeerId; if (peer == 0) { Message = "The server connection is unavailable. Refresh before retrying."; Revision++; return; }
        Message = "Checking the lift before dismantling…";
        // Entry.Pieces is sent as the confirmed count; the server refuses if the lift's current
        // member count differs.
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, DeleteRequest, entry.Id, entry.Pieces);
    }

    /// <summary>
    /// True both on the server, for a coordinated removal, and on the base owner, for a locally
    /// prepared one.
    /// </summary>
    internal static bool IsDismantling(string key) => Instance && (Instance.removals.Any(r => r.Key == key) || Instance.localRemovals.Values.Any(r => r.Key == key));
    /// <summary>
    /// A lift with no grouped pieces yields an empty list rather than null.
    /// </summary>
    private static List<ZDO> MembersOf(Scan scan, ZDO lift) => scan.Members.TryGetValue(lift.GetString("dp_key", ""), out var zdos) ? zdos : new List<ZDO>();

    private static ZNetView? LoadedView(ZDO? zdo) => zdo == null || !ZNetScene.instance ? null : ZNetScene.instance.FindInstance(zdo);
    private static bool CanDismantle(Piece piece) => DynamicMotionShared.MotionDismantle.CanRemove(piece);

    private void ReplyList(Scan scan) {
        // Only lifts whose creator matches the requester's player id are listed.
        var lifts = scan.Lifts.Where(z => z.IsValid() && z.GetLong(ZDOVars.s_creator, 0L) == scan.Player).ToList();
        var package = new ZPackage(); package.Write(lifts.Count);
        foreach (var lift in lifts) {
            var members = MembersOf(scan, lift);
            // The reported position is the base point plus the offset turned by dp_yaw0 around the
            // vertical axis; base (10,0,0), yaw 90 and offset (0,0,2) give (12,0,0).
            var position = lift.GetVec3("dp_base", lift.GetPosition()) + Quaternion.Euler(0f, lift.GetFloat("dp_yaw0", 0f), 0f) * lift.GetVec3("dp_offset", Vector3.zero);
            package.Write(lift.m_uid); package.Write(lift.GetString("dp_key", "")); package.Write(position);
            package.Write(Math.Max(1, LiftFloors.Parse(lift.GetString("dp_floors", "")).Count)); package.Write(members.Count);
            package.Write(LoadedView(lift) != null); package.Write(lift.GetOwner() != 0); package.Write(lift.GetBool("dp_build", true));
        }
        // The reply goes only to the requesting peer; field order must match the read order in
        // OnListReply.
        registered!.InvokeRoutedRPC(scan.Sender, ListReply, package);
    }

    private void OnListReply(long sender, ZPackage package) {
        // Replies from anyone but the server peer are ignored.
        if (registered == null || sender != ServerPeerId) return;
        try {
            // Bounds the count before allocating, so a corrupt package fails into the catch below.
            var count = package.ReadInt(); if (count < 0 || count > 10000) throw new InvalidOperationException("Invalid lift count");
            var results = new List<Entry>();
            for (var i = 0; i < count; i++) results.Add(new Entry { Id = package.ReadZDOID(), Key = package.ReadString(), Position = package.ReadVector3(), Floors = package.ReadInt(), Pieces = package.ReadInt(), Loaded = package.ReadBool(), Ready = package.ReadBool(), Building = package.ReadBool() });
            // Loaded is recomputed locally, since what the server has loaded says nothing about
            // what this client has loaded.
            foreach (var entry in results) entry.Loaded = LoadedView(ZDOMan.instance?.GetZDO(entry.Id)) != null;
            Entries.Clear(); Entries.AddRange(results); Searching = false; Revision++;
            Message = count == 0 ? "You have no placed lifts in this world." : count + " of your placed lifts found.";
        } catch (Exception error) { Searching = false; Message = "Could not read the lift list."; Revision++; Jotunn.Logger.LogWarning("Lift catalogue: " + error.GetBaseException().Message); }
    }

    /// <summary>
    /// Server notices replace the status text and end any search in progress.
    /// </summary>
    private void OnNotice(long sender, string message) {
        if (registered == null || sender != ServerPeerId) return;
        Message = message; Searching = false; Revision++;
    }

    private void Tell(long sender, string text) => registered?.InvokeRoutedRPC(sender, Notice, text);

    /// <summary>
    /// Runs on the server after a dismantle scan and checks ownership, key uniqueness and the
    /// confirmed count before starting a removal.
    /// </summary>
    private void PrepareRemoval(Scan scan) {
        var root = world!.GetZDO(scan.DeleteId);
        if (root == null || !root.IsValid() || root.GetPrefab() != "DP_LiftPlatform".GetStableHashCode() || root.GetLong(ZDOVars.s_creator, 0L) != scan.Player) { Tell(scan.Sender, "That lift is unavailable or does not belong to you."); return; }
        var members = MembersOf(scan, root);
        var rootKey = root.GetString("dp_key", "");
        // Two bases with the same key would share one group of pieces, so removing one could
        // remove the other's blocks.
        if (rootKey.Length > 0 && scan.Lifts.Any(z => z.m_uid != root.m_uid && z.GetString("dp_key", "") == rootKey)) { Tell(scan.Sender, "This lift shares an identifier with another lift. Dismantling was refused."); return; }
        // Guards against the lift having changed since the player saw its piece count.
        if (members.Count != scan.ConfirmedCount) { Tell(scan.Sender, "The lift's block count changed. Refresh and confirm again."); return; }
        StartRemoteRemoval(scan, root, members);
    }

    private void TickRemoval(Removal removal) {
        TickRemoteRemoval(removal);
    }

    /// <summary>
    /// The removal leaves the list before the cancel messages go out, so later acks for its token
    /// find nothing.
    /// </summary>
    private void StopRemoval(Removal removal, string reason) { removals.Remove(removal); CancelRemoteRemoval(removal); Tell(removal.Sender, reason); }

    /// <summary>
    /// Client only: keeps a single marker, and the status text is not tied to Revision.
    /// </summary>
    internal static void Mark(Entry? entry) {
        if (!Instance || !Minimap.instance || entry == null) return;
        if (Instance.pin != null) Minimap.instance.RemovePin(Instance.pin);
        Instance.pin = Minimap.instance.AddPin(entry.Position, Minimap.PinType.Icon3, entry.Title, false, false, 0L, default);
        Message = entry.Title + " marked on your map (temporary marker).";
    }

    // The server coordinates dismantling; the base's owner prepares it and each piece's owner removes its piece.
    private const string BeginRemote = "DP_DismantleBegin";
    private const string PartRemote = "DP_DismantlePart";
    private const string CancelRemote = "DP_DismantleCancel";
    private const string AckRemote = "DP_DismantleAck";
    private const string TouchRemote = "DP_DismantleTouch";

    /// <summary>
    /// Registered with the main routes, so every peer can act as coordinator, base owner or piece
    /// owner.
    /// </summary>
    private void RegisterRemovalRoutes() {
        registered!.Register<ZPackage>(BeginRemote, OnRemoteBegin);
        registered.Register<ZPackage>(PartRemote, OnRemotePart);
        registered.Register<string, ZDOID>(CancelRemote, OnRemoteCancel);
        registered.Register<string>(TouchRemote, OnRemoteTouch);
        registered.Register<string, int, bool, string>(AckRemote, OnRemoteAck);
    }

    /// <summary>
    /// Local removal state belongs to one world and is dropped with it.
    /// </summary>
    private void ResetRemoteRemoval() { localRemovals.Clear(); removedTickets.Clear(); cancelledJobs.Clear(); }
    /// <summary>
    /// A prepared lift is released if the server has not touched it within 60 seconds.
    /// </summary>
    private void TickLocalRemoval() { foreach (var removal in localRemovals.Values.ToArray()) if (Time.unscaledTime > removal.Expires) CancelLocal(removal.Token, removal.Root); }

    /// <summary>
    /// Recording the token first makes later begin or part messages for this job be ignored. The
    /// base's dismantling flag and ticket are cleared only when this peer owns the base and the
    /// ticket still matches.
    /// </summary>
    private void CancelLocal(string token, ZDOID rootId) {
        cancelledJobs.Add(token); localRemovals.Remove(token);
        var root = ZDOMan.instance?.GetZDO(rootId); var view = LoadedView(root); var lift = view ? view!.GetComponent<LiftPlatform>() : null;
        if (lift && view!.IsOwner() && root.GetString("dp_remove_ticket", "") == token) { lift.CancelDismantling(); root.Set("dp_remove_ticket", ""); }
        // Forgets the per-piece dedupe entries of this job, which have the form token:pieceId.
        removedTickets.RemoveWhere(ticket => ticket.StartsWith(token + ":", StringComparison.Ordinal));
    }

    /// <summary>
    /// Only the server may cancel a local job.
    /// </summary>
    private void OnRemoteCancel(long sender, string token, ZDOID rootId) { if (sender == DynamicMotionShared.MotionAuthority.ServerId) CancelLocal(token, rootId); }

    /// <summary>
    /// The server sends this every five seconds, which keeps the 60-second local expiry from firing
    /// during a long removal.
    /// </summary>
    private void OnRemoteTouch(long sender, string token) {
        if (sender == DynamicMotionShared.MotionAuthority.ServerId && localRemovals.TryGetValue(token, out var removal)) removal.Expires = Time.unscaledTime + 60f;
    }

    private void Ack(string token, int phase, bool ok, string message) => registered?.InvokeRoutedRPC(DynamicMotionShared.MotionAuthority.ServerId, AckRemote, token, phase, ok, message);

    /// <summary>
    /// Runs on the base's owner as phase 0 and checks that the live lift matches the server's list
    /// before locking it.
    /// </summary>
    private void OnRemoteBegin(long sender, ZPackage package) {
        if (sender == 0 || sender != DynamicMotionShared.MotionAuthority.ServerId || package == null || package.Size() > 65536) return;
        var token = ""; try {
            token = package.ReadString(); var player = package.ReadLong(); var rootId = package.ReadZDOID(); var count = package.ReadInt();
            // The token must be a 32-digit GUID in N format, and the 300-piece cap matches the
            // server's limit.
            if (!Guid.TryParseExact(token, "N", out _) || player == 0 || count < 0 || count > 300) return;
            // A job cancelled before its begin message arrives is never prepared.
            if (cancelledJobs.Contains(token)) return;
            // A repeated piece id in the list is rejected before anything is touched.
            var pending = new HashSet<ZDOID>(); for (var i = 0; i < count; i++) if (!pending.Add(package.ReadZDOID())) { Ack(token, 0, false, "Invalid lift membership. Nothing was removed."); return; }
            var root = ZDOMan.instance?.GetZDO(rootId); var view = LoadedView(root); var lift = view ? view!.GetComponent<LiftPlatform>() : null;
            if (!lift || !view!.IsOwner() || root.GetPrefab() != "DP_LiftPlatform".GetStableHashCode() || lift.Creator != player || lift.Moving || lift.Dismantling) { Ack(token, 0, false, "Visit your lift and wait for it to stop before dismantling."); return; }
            // No pending block is removed until every member and the base are loaded and unused.
            var members = lift.Members.Where(m => m).Select(m => m!.GetComponent<ZNetView>()).ToArray();
            // The loaded members must be exactly the listed ids, with none missing, extra or
            // invalid.
            if (members.Any(v => !v || !v!.IsValid()) || members.Length != count || !pending.SetEquals(members.Select(v => v!.GetZDO().m_uid))) { Ack(token, 0, false, "Visit the complete lift; all confirmed blocks must be loaded before dismantling."); return; }
            // The base itself gets the same removability and open-container checks as every
            // member.
            foreach (var child in members.Concat(new[] { view })) {
                var piece = child!.GetComponent<Piece>(); if (piece && child.GetComponent<WearNTear>() && CanDismantle(piece) && !child.GetComponentsInChildren<Container>().Any(c => c.IsInUse())) continue;
                Ack(token, 0, false, "Close the containers and check every block is removable. Nothing was removed."); return;
            }
            // The ticket is saved on the base ZDO so the server and piece owners can confirm that
            // this job holds the lock.
            localRemovals[token] = new LocalRemoval { Token = token, Key = lift.Key, Root = rootId, Expires = Time.unscaledTime + 60f }; root.Set("dp_remove_ticket", token); lift.BeginDismantling(); Ack(token, 0, true, "");
        } catch (Exception error) { if (token.Length > 0) Ack(token, 0, false, "The lift could not be prepared. Nothing was removed."); Jotunn.Logger.LogWarning("Lift dismantling preparation: " + error.GetBaseException().Message); }
    }

    /// <summary>
    /// Runs on a piece's owner for phase 1 and later; it removes one piece only if the base is
    /// still locked by this token.
    /// </summary>
    private void OnRemotePart(long sender, ZPackage package) {
        if (sender == 0 || sender != DynamicMotionShared.MotionAuthority.ServerId || package == null || package.Size() > 1024) return;
        var token = ""; var phase = -1;
        try {
            token = package.ReadString(); phase = package.ReadInt(); var player = package.ReadLong(); var owner = package.ReadLong(); var rootId = package.ReadZDOID(); var pieceId = package.ReadZDOID();
            // owner is the base owner recorded by the server; the check below compares it with the
            // base ZDO's current owner.
            if (!Guid.TryParseExact(token, "N", out _) || phase < 1 || player == 0 || owner == 0) return;
            if (cancelledJobs.Contains(token)) return;
            var rootZdo = ZDOMan.instance?.GetZDO(rootId); var pieceZdo = ZDOMan.instance?.GetZDO(pieceId);
            var rootView = LoadedView(rootZdo); var view = LoadedView(pieceZdo);
            var lift = rootView ? rootView!.GetComponent<LiftPlatform>() : null;
            if (!lift || !view || !view!.IsOwner() || !view.IsValid() || rootZdo.GetOwner() != owner || lift.Creator != player || lift.Moving || !lift.Dismantling || rootZdo.GetString("dp_remove_ticket", "") != token) { Ack(token, phase, false, "A piece or its owner became unavailable. Remaining blocks were kept."); return; }
            // The base itself is removed only once no live members remain; any other piece must
            // still carry the lift's key.
            if (pieceId == rootId ? lift.Members.Any(m => m) : pieceZdo.GetString("dp_lift", "") != lift.Key) { Ack(token, phase, false, "The lift's attached blocks changed. Remaining blocks and base were kept."); return; }
            var piece = view.GetComponent<Piece>(); var wear = view.GetComponent<WearNTear>();
            if (!piece || !wear || !CanDismantle(piece) || view.GetComponentsInChildren<Container>().Any(c => c.IsInUse())) { Ack(token, phase, false, "A block is protected or its container is open. Remaining blocks were kept."); return; }
            // A repeated message for the same piece is dropped silently, so a piece is never
            // removed twice under one job.
            if (!removedTickets.Add(token + ":" + pieceId)) return;
            wear.Remove(false); Ack(token, phase, true, "");
        } catch (Exception error) {
            // An ack is sent only if the token and phase were read, since the server matches
            // replies on both.
            if (token.Length > 0 && phase >= 1) Ack(token, phase, false, "Native removal did not complete. Remaining blocks were kept.");
            Jotunn.Logger.LogWarning("Lift owner removal: " + error.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Server side: each reply is checked against the job's sequence before it can stop or advance
    /// the removal.
    /// </summary>
    private void OnRemoteAck(long sender, string token, int phase, bool ok, string reason) {
        if (!ZNet.instance || !ZNet.instance.IsServer()) return;
        var removal = removals.FirstOrDefault(r => r.Sequence.Token == token);
        if (removal == null || !removal.Sequence.AcceptReply(sender, token, phase)) return;
        // A refusal stops the whole job; a reason over 500 characters is replaced by a fixed text.
        if (!ok) { StopRemoval(removal, !string.IsNullOrEmpty(reason) && reason.Length <= 500 ? reason : "The owner refused dismantling; remaining blocks were kept."); return; }
        // A positive phase 0 ack marks the base as prepared; later phases move on through the ZDO
        // checks in TickRemoteRemoval.
        if (phase == 0) removal.Sequence.BeginAcknowledged(sender, token, phase);
    }

    /// <summary>
    /// Runs the server's own checks, then sends the begin message to the base owner with a
    /// 15-second deadline for the reply.
    /// </summary>
    private void StartRemoteRemoval(Scan scan, ZDO root, List<ZDO> members) {
        if (string.IsNullOrEmpty(root.GetString("dp_key", ""))) { Tell(scan.Sender, "The lift is still initializing. Wait a moment, then refresh."); return; }
        if (root.GetOwner() == 0) { Tell(scan.Sender, "Visit the lift so its owner can prepare dismantling."); return; }
        if (removals.Any(r => r.Id == root.m_uid)) { Tell(scan.Sender, "This lift is already being dismantled."); return; }
        // Same cap the base owner enforces in OnRemoteBegin.
        if (members.Count > 300) { Tell(scan.Sender, "This lift exceeds the supported dismantling count. No blocks were removed."); return; }
        // Preliminary checks avoid obvious mid-removal ward/protection churn; the owner rechecks at removal.
        foreach (var member in members.Concat(new[] { root })) if (!DynamicMotionShared.SavedMotionWorld.WardAllows(member.GetPosition(), scan.Player)) { Tell(scan.Sender, "You need ward access to every block and the lift base before dismantling."); return; }
        // The server is only a two-phase coordinator: root owner and each piece owner do all final checks.
        var sequence = new DynamicMotionShared.MotionRemovalSequence(Guid.NewGuid().ToString("N"), root.GetOwner(), root.m_uid, members.Select(z => z.m_uid));
        var removal = new Removal { Sender = scan.Sender, Player = scan.Player, Id = root.m_uid, Key = root.GetString("dp_key", ""), Pieces = members.Select(z => z.m_uid).ToList(), Sequence = sequence };
        removals.Add(removal); sequence.Schedule(root.GetOwner()); removal.Deadline = Time.unscaledTime + 15f;
        // Field order matches the read order in OnRemoteBegin: token, player, base id, count, then
        // each member id.
        var package = new ZPackage(); package.Write(sequence.Token); package.Write(scan.Player); package.Write(root.m_uid); package.Write(members.Count); foreach (var member in members) package.Write(member.m_uid);
        registered!.InvokeRoutedRPC(root.GetOwner(), BeginRemote, package);
        Tell(scan.Sender, "Checking the loaded lift with its owner before dismantling…");
    }

    /// <summary>
    /// Runs every server frame per job: detects completion, keeps the base owner's lock alive,
    /// waits for acks and saved state, then schedules the next piece.
    /// </summary>
    private void TickRemoteRemoval(Removal removal) {
        var sequence = removal.Sequence;
        var root = world!.GetZDO(removal.Id);
        // A missing base counts as success only if none of the listed pieces still exists.
        if (root == null || !root.IsValid()) {
            if (removal.Pieces.Any(id => world.GetZDO(id)?.IsValid() ?? false)) { StopRemoval(removal, "The base disappeared before all blocks were removed. Remaining blocks were kept."); return; }
            removals.Remove(removal);
            completedRefreshes.Add(removal.Sender);
            // Cancel is still sent after success so the base owner drops its local job and token.
            registered?.InvokeRoutedRPC(sequence.RootOwner, CancelRemote, sequence.Token, removal.Id);
            Tell(removal.Sender, "Lift dismantled. Updating your lifts…");
            return;
        }
        if (root.GetLong(ZDOVars.s_creator, 0L) != removal.Player || !sequence.CheckOwner(root.GetOwner())) { StopRemoval(removal, "The lift owner changed. Remaining blocks and base were kept; refresh before retrying."); return; }
        // Touches every five seconds to keep the base owner's 60-second expiry from firing.
        if (Time.unscaledTime > removal.NextTouch) { removal.NextTouch = Time.unscaledTime + 5f; registered?.InvokeRoutedRPC(sequence.RootOwner, TouchRemote, sequence.Token); }
        // Until phase 0 is acknowledged, only the deadline is watched.
        if (!sequence.Begun) { if (Time.unscaledTime > removal.Deadline) StopRemoval(removal, "The lift owner did not confirm readiness. No removal was retried."); return; }
        // Waits for the dp_removing flag and this token to reach the server's copy of the base
        // before any piece is scheduled.
        if (!root.GetBool("dp_removing", false) || root.GetString("dp_remove_ticket", "") != sequence.Token) { if (Time.unscaledTime > removal.Deadline) StopRemoval(removal, "The dismantling lock was not saved. Remaining blocks were kept."); return; }
        var current = world.GetZDO(sequence.Current);
        // A piece removal is outstanding; once its ZDO is gone, the next step gets a new 15-second
        // deadline.
        if (sequence.Waiting) {
            if (current == null || !current.IsValid()) { sequence.ObserveRemoved(sequence.Current); removal.Deadline = Time.unscaledTime + 15f; return; }
            if (Time.unscaledTime > removal.Deadline) StopRemoval(removal, "A block did not finish dismantling. Remaining blocks and base were kept; no removal was retried.");
            return;
        }
        // Refresh the saved membership before asking another owner to remove anything.
        var saved = DynamicMotionShared.SavedMotionWorld.ObjectsById;
        // Rebuilds the set of saved pieces with this key each step and stops if it no longer
        // matches the sequence's remaining ids.
        if (saved == null || !sequence.MatchesRemaining(saved.Values.Where(z => z != null && z.IsValid() && z.GetString("dp_lift", "") == removal.Key).Select(z => z.m_uid))) { StopRemoval(removal, "The lift's saved blocks changed. Remaining blocks and base were kept."); return; }
        if (current == null || !current.IsValid()) { StopRemoval(removal, "A block disappeared before its removal was scheduled. Refresh before retrying."); return; }
        if (!DynamicMotionShared.SavedMotionWorld.WardAllows(root.GetPosition(), removal.Player) || !DynamicMotionShared.SavedMotionWorld.WardAllows(current.GetPosition(), removal.Player)) { StopRemoval(removal, "Ward access changed. Remaining blocks and base were kept."); return; }
        // Schedules the current piece with its owner; a false result stops the job.
        if (!sequence.Schedule(current.GetOwner())) { StopRemoval(removal, "A piece owner is unavailable. Remaining blocks were kept."); return; }
        // Field order matches the read order in OnRemotePart: token, phase, player, base owner,
        // base id, piece id.
        var package = new ZPackage(); package.Write(sequence.Token); package.Write(sequence.Phase); package.Write(removal.Player); package.Write(sequence.RootOwner); package.Write(root.m_uid); package.Write(current.m_uid);
        removal.Deadline = Time.unscaledTime + 15f;
        registered?.InvokeRoutedRPC(current.GetOwner(), PartRemote, package);
    }

    /// <summary>
    /// Cancels through the sequence's recorded base owner, and also through the base's current
    /// owner if that has changed to another peer.
    /// </summary>
    private void CancelRemoteRemoval(Removal removal) {
        removal.Sequence.Stop();
        registered?.InvokeRoutedRPC(removal.Sequence.RootOwner, CancelRemote, removal.Sequence.Token, removal.Id);
        var root = world!.GetZDO(removal.Id); if (root != null && root.IsValid() && root.GetOwner() != removal.Sequence.RootOwner && root.GetOwner() != 0) registered?.InvokeRoutedRPC(root.GetOwner(), CancelRemote, removal.Sequence.Token, removal.Id);
        // The requester receives an updated list once the queue is drained.
        completedRefreshes.Add(removal.Sender);
    }

    /// <summary>
    /// ConfirmedCount of -1 marks a list scan; Cursor is the next index into Snapshot.
    /// </summary>
    private sealed class Scan { internal long Sender, Player; internal int ConfirmedCount = -1, Cursor; internal ZDOID DeleteId; internal ZDO[] Snapshot = Array.Empty<ZDO>();
        internal readonly List<ZDO> Lifts = new(); internal readonly Dictionary<string, List<ZDO>> Members = new(); }
    /// <summary>
    /// Deadline is the time limit of the current wait; NextTouch schedules the next keep-alive.
    /// </summary>
    private sealed class Removal { internal long Sender, Player; internal ZDOID Id; internal string Key = ""; internal List<ZDOID> Pieces = new(); internal DynamicMotionShared.MotionRemovalSequence? Sequence; internal float Deadline, NextTouch; }
    /// <summary>
    /// Expires is moved forward by each touch from the server.
    /// </summary>
    private sealed class LocalRemoval { internal string Token = "", Key = ""; internal ZDOID Root; internal float Expires; }
    private readonly Dictionary<string, LocalRemoval> localRemovals = new();
    /// <summary>
    /// removedTickets holds token:pieceId entries for dedupe; cancelledJobs keeps tokens until the
    /// world changes, so late messages for a cancelled job are ignored.
    /// </summary>
    private readonly HashSet<string> removedTickets = new(); private readonly HashSet<string> cancelledJobs = new();
}
