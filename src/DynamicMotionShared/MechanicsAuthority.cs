/*
 * Relays client commands on networked objects through the server, which rate-limits each sender,
 * resolves the sender's player ID, checks the target's prefab and a per-route validator, and
 * forwards an envelope to the object's current owner. Initialize sets the RPC names and AddRoute
 * registers each method; Update then registers the handlers on each new routed-RPC instance. Send
 * is the client step, Request the server step, and Read is how the owner unpacks what Request or
 * DeliverOwner sent. Static helpers rebuild a payload's expected layout so its exact size can be
 * checked before a value is appended, hash member ID sets, and check config text. SavedMotionWorld
 * scans the ZDO manager's whole object table through reflection to count members, find unique
 * roots, and apply lock and ward rules without live instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;

namespace DynamicMotionShared
{
    internal sealed class MotionAuthority : MonoBehaviour
    {
        internal static MotionAuthority Instance { get; private set; }
        /// <summary>
        /// On the server this is its own session ID; on a client it is the server peer's uid. It is
        /// 0 when there is no network or no server peer, and Send then drops the command.
        /// </summary>
        internal static long ServerId => ZNet.instance == null ? 0 : ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0;
        internal const string PlayerNotReady = "Your character is not ready on the server. Wait until you have spawned, then try again.";

        /// <summary>
        /// Keyed by method name. nextWindow and requests below track a one-second window per
        /// sender, and Update clears both when the ZDO manager changes.
        /// </summary>
        readonly Dictionary<string, Route> routes = new Dictionary<string, Route>();
        readonly Dictionary<long, float> nextWindow = new Dictionary<long, float>();
        readonly Dictionary<long, int> requests = new Dictionary<long, int>();
        /// <summary>
        /// The RPC instance the handlers were registered on; a new ZRoutedRpc.instance triggers
        /// registration again.
        /// </summary>
        ZRoutedRpc registered;
        ZDOMan world;
        string requestName;
        string noticeName;

        /// <summary>
        /// Prefab is the stable hash the target ZDO must match. Validate returns refusal text, or
        /// null or empty to accept, and may append to the body.
        /// </summary>
        sealed class Route
        {
            internal int Prefab;
            internal Func<ZDO, long, string, ZPackage, string> Validate;
        }

        internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        internal static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);
        /// <summary>
        /// Throws on NaN or infinity, so a bad float inside Request's try ends in a logged
        /// rejection.
        /// </summary>
        internal static float ReadFloat(ZPackage body)
        {
            var value = body.ReadSingle();
            if (!Finite(value)) throw new InvalidOperationException("A finite number is required.");
            return value;
        }

        /// <summary>
        /// Precondition: the body's read position is already past the command string and the long,
        /// as Request leaves it before calling Validate. The expected layout is rebuilt with a 0L
        /// placeholder, which still takes eight bytes like the client's long. Example: "measure"
        /// has no further fields, so the body must end right after the long; if it does, count is
        /// appended at the end. Unknown commands return false.
        /// </summary>
        internal static bool StampMembers(string command, ZPackage body, int count)
        {
            var supplied = new ZPackage();
            supplied.Write(command);
            supplied.Write(0L);
            if (command == "build") supplied.Write(body.ReadBool());
            else if (command == "config") { supplied.Write(body.ReadString()); supplied.Write(body.ReadString()); }
            else if (command == "frame")
            {
                supplied.Write(body.ReadInt());
                supplied.Write(ReadFloat(body)); supplied.Write(ReadFloat(body));
            }
            else if (command != "measure") return false;
            // Sizes match only when the body holds no bytes beyond the fields just read.
            if (body.Size() != supplied.Size()) return false;
            body.SetPos(body.Size());
            body.Write(count);
            return true;
        }

        /// <summary>
        /// Unlike StampMembers, this rewinds the body itself. Every command carries one string
        /// after the long; "mode" adds an int, and "link" adds a string plus a second one when
        /// hasFloor is set. On an exact size match the missing flag is appended.
        /// </summary>
        internal static bool StampButtonRecovery(ZPackage body, bool missing, bool hasFloor)
        {
            body.SetPos(0);
            var command = body.ReadString();
            var expected = body.ReadLong();
            var supplied = new ZPackage();
            supplied.Write(command);
            supplied.Write(expected);
            supplied.Write(body.ReadString());
            if (command == "mode") supplied.Write(body.ReadInt());
            else if (command == "link")
            {
                supplied.Write(body.ReadString());
                if (hasFloor) supplied.Write(body.ReadString());
            }
            else return false;
            if (body.Size() != supplied.Size()) return false;
            body.SetPos(body.Size());
            body.Write(missing);
            return true;
        }

        /// <summary>
        /// The result does not depend on order: the IDs' text forms are sorted ordinally, joined
        /// with "|", hashed with SHA-256 and returned as 64 uppercase hex characters.
        /// </summary>
        internal static string MemberSignature(IEnumerable<ZDOID> ids)
        {
            var texts = new System.Collections.Generic.List<string>();
            foreach (var id in ids) texts.Add(id.ToString());
            texts.Sort(StringComparer.Ordinal);
            using (var hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", texts.ToArray()))))
                    .Replace("-", "");
        }

        /// <summary>
        /// Accepts up to 16000 characters of ';'-separated "name=values" entries with unique
        /// non-empty names; the values are empty or comma-separated finite invariant-culture
        /// floats. Example: "a=1,2;b=" passes, while "a=1;a=2" and a trailing ';' (an entry with no
        /// '=') fail.
        /// </summary>
        internal static bool FiniteConfig(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length > 16000) return false;
            var names = new HashSet<string>();
            foreach (var entry in text.Split(';'))
            {
                var equals = entry.IndexOf('=');
                if (equals <= 0 || !names.Add(entry.Substring(0, equals))) return false;
                var value = entry.Substring(equals + 1);
                if (value.Length == 0) continue;
                foreach (var part in value.Split(','))
                    if (!float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !Finite(number)) return false;
            }
            return true;
        }

        /// <summary>
        /// Must run before Update can register anything; peers must use the same prefix for the RPC
        /// names to match.
        /// </summary>
        internal void Initialize(string prefix)
        {
            Instance = this;
            requestName = prefix + "_AuthorizedCommand";
            noticeName = prefix + "_AuthorityNotice";
        }
        /// <summary>
        /// Adding a route with an existing method name replaces the earlier route.
        /// </summary>
        internal void AddRoute(string method, string prefab, Func<ZDO, long, string, ZPackage, string> validate) =>
            routes[method] = new Route { Prefab = prefab.GetStableHashCode(), Validate = validate };

        void Update()
        {
            // A new world drops all rate-limit state, so stale sender IDs don't carry over.
            if (world != ZDOMan.instance) { world = ZDOMan.instance; nextWindow.Clear(); requests.Clear(); }
            if (registered == ZRoutedRpc.instance || ZRoutedRpc.instance == null || requestName == null) return;
            registered = ZRoutedRpc.instance;
            registered.Register<ZDOID, string, ZPackage>(requestName, Request);
            registered.Register<string>(noticeName, Notice);
        }

        internal static void Send(ZNetView view, string method, ZPackage package)
        {
            // Drops the command silently rather than queueing it; only the object's ZDOID goes
            // with it, not the view.
            if (!Instance || view == null || !view.IsValid() || ZRoutedRpc.instance == null || ServerId == 0) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId, Instance.requestName, view.GetZDO().m_uid, method, package);
        }

        /// <summary>
        /// Returns 0 off the server. For the host's own session it returns the local player's ID.
        /// For a remote sender, the peer must be ready and its character ZDO must be valid, owned
        /// by the sender and of the "Player" prefab hash, so a client cannot name another
        /// character.
        /// </summary>
        internal static long PlayerId(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return 0;
            if (sender == ZDOMan.GetSessionID()) return Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0;
            var peer = ZNet.instance.GetPeer(sender);
            if (peer == null || !peer.IsReady() || peer.m_uid != sender || peer.m_characterID == ZDOID.None) return 0;
            var character = ZDOMan.instance.GetZDO(peer.m_characterID);
            return character == null || !character.IsValid() || character.GetOwner() != sender ||
                character.GetPrefab() != "Player".GetStableHashCode() ? 0 : character.GetLong("playerID", 0L);
        }

        /// <summary>
        /// Checks run from cheapest to costliest: server state, size and route, rate limit,
        /// identity, target, then validation.
        /// </summary>
        void Request(long sender, ZDOID id, string method, ZPackage body)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || world == null) return;
            if (body == null || body.Size() > 65536 || !routes.TryGetValue(method, out var route)) return;
            var now = Time.unscaledTime;
            // Each sender gets up to 60 requests per second of unscaled time. The first request
            // after the window ends opens a new one, so the 61st request inside a window is
            // dropped without a notice.
            if (!nextWindow.TryGetValue(sender, out var window) || now >= window)
            {
                nextWindow[sender] = now + 1f;
                requests[sender] = 0;
            }
            if (++requests[sender] > 60) return;
            var player = PlayerId(sender);
            if (player == 0)
            {
                // The notice goes only to ready peers; requests from peers that are not ready are
                // dropped without one.
                if (ZNet.instance.GetPeer(sender)?.IsReady() == true) registered.InvokeRoutedRPC(sender, noticeName, PlayerNotReady);
                return;
            }
            var root = world.GetZDO(id);
            if (root == null || !root.IsValid() || root.GetPrefab() != route.Prefab) return;
            try
            {
                // Rewinding and skipping the command and the long leaves Validate reading from the
                // command-specific fields, the position StampMembers expects.
                body.SetPos(0);
                var command = body.ReadString();
                body.ReadLong();
                var refusal = route.Validate?.Invoke(root, player, command, body);
                if (!string.IsNullOrEmpty(refusal)) { registered.InvokeRoutedRPC(sender, noticeName, refusal); return; }
                if (root.GetOwner() == 0) { registered.InvokeRoutedRPC(sender, noticeName, "Visit the structure so its owner can receive this change."); return; }
                // The envelope holds the original sender, the resolved player ID and the whole
                // body, including anything the validator appended. It is routed to the owner on
                // the ZDO's ID.
                var envelope = new ZPackage();
                envelope.Write(sender); envelope.Write(player); envelope.Write(body.GetArray());
                registered.InvokeRoutedRPC(root.GetOwner(), id, method, envelope);
            }
            catch (Exception error) { Jotunn.Logger.LogWarning("Motion command rejected: " + error.GetBaseException().Message); }
        }

        /// <summary>
        /// Only envelopes from ServerId are accepted, and their size is capped slightly above
        /// Request's 65536-byte body limit to leave room for the two longs. It fails if either ID
        /// is zero or the package cannot be read.
        /// </summary>
        internal static bool Read(long networkSender, ZPackage envelope, out long caller, out long player, out ZPackage body)
        {
            caller = player = 0;
            body = null;
            if (networkSender == 0 || networkSender != ServerId || envelope == null || envelope.Size() > 65580) return false;
            try { caller = envelope.ReadLong(); player = envelope.ReadLong(); body = new ZPackage(envelope.ReadByteArray()); return caller != 0 && player != 0; }
            catch { return false; }
        }

        /// <summary>
        /// A server-side path that forwards an already-checked body to the current owner without
        /// Request's rate limit or validation, using the same envelope layout so Read decodes both.
        /// </summary>
        internal static bool DeliverOwner(long caller, long player, ZDO root, string method, ZPackage body)
        {
            if (!Instance || ZNet.instance == null || !ZNet.instance.IsServer() || Instance.registered == null ||
                caller == 0 || player == 0 || root == null || !root.IsValid() || root.GetOwner() == 0 || body == null) return false;
            var envelope = new ZPackage(); envelope.Write(caller); envelope.Write(player); envelope.Write(body.GetArray());
            Instance.registered.InvokeRoutedRPC(root.GetOwner(), root.m_uid, method, envelope);
            return true;
        }
        /// <summary>
        /// Messages claiming any sender other than the server are ignored.
        /// </summary>
        void Notice(long sender, string text) { if (sender == ServerId && Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text); }
    }

    internal static class SavedMotionWorld
    {
        /// <summary>
        /// Reflection on the manager's private object table; ObjectsById is null when the field is
        /// missing or no manager exists.
        /// </summary>
        static readonly FieldInfo Objects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        internal static Dictionary<ZDOID, ZDO> ObjectsById => ZDOMan.instance == null || Objects == null ? null :
            Objects.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;

        /// <summary>
        /// A linear scan over every loaded ZDO; it returns false off the server or for an empty
        /// key, and otherwise true even when the count is 0.
        /// </summary>
        internal static bool TryMemberCount(string association, string key, out int count)
        {
            count = 0;
            var objects = ObjectsById;
            if (objects == null || string.IsNullOrEmpty(key) || ZNet.instance == null || !ZNet.instance.IsServer()) return false;
            foreach (var zdo in objects.Values) if (zdo != null && zdo.IsValid() && zdo.GetString(association, "") == key) count++;
            return true;
        }

        internal static bool TryMemberIds(string association, string key, out ZDOID[] ids)
        {
            ids = null;
            var objects = ObjectsById;
            if (objects == null || string.IsNullOrEmpty(key) || ZNet.instance == null || !ZNet.instance.IsServer()) return false;
            var result = new System.Collections.Generic.List<ZDOID>();
            var seen = new System.Collections.Generic.HashSet<ZDOID>();
            foreach (var zdo in objects.Values)
            {
                if (zdo == null || !zdo.IsValid() || zdo.GetString(association, "") != key) continue;
                // A repeated or None ID makes the whole lookup fail rather than yield a partial
                // list.
                if (zdo.m_uid == ZDOID.None || !seen.Add(zdo.m_uid)) return false;
                result.Add(zdo.m_uid);
            }
            ids = result.ToArray();
            return true;
        }

        /// <summary>
        /// Returns null when no ZDO or more than one ZDO matches, so callers only get an
        /// unambiguous root; unlike the member lookups, it has no server check.
        /// </summary>
        internal static ZDO FindRoot(string prefab, string keyName, string key)
        {
            var objects = ObjectsById;
            if (objects == null || string.IsNullOrEmpty(key)) return null;
            var wanted = prefab.GetStableHashCode();
            ZDO found = null;
            foreach (var zdo in objects.Values)
            {
                if (zdo == null || !zdo.IsValid() || zdo.GetPrefab() != wanted || zdo.GetString(keyName, "") != key) continue;
                if (found != null) return null;
                found = zdo;
            }
            return found;
        }

        /// <summary>
        /// An empty key or a missing root counts as success with missing set, and more than one
        /// match fails. A single root passes only if it is not marked as removing and is editable
        /// by the player.
        /// </summary>
        internal static bool TryPreviousLink(string prefab, string keyName, string key,
            string locked, string removing, long player, out bool missing)
        {
            missing = false;
            var objects = ObjectsById;
            if (objects == null || ZNet.instance == null || !ZNet.instance.IsServer()) return false;
            if (string.IsNullOrEmpty(key)) { missing = true; return true; }
            var wanted = prefab.GetStableHashCode();
            ZDO root = null;
            foreach (var zdo in objects.Values)
            {
                if (zdo == null || !zdo.IsValid() || zdo.GetPrefab() != wanted || zdo.GetString(keyName, "") != key) continue;
                if (root != null) return false;
                root = zdo;
            }
            missing = root == null;
            return missing || (!root.GetBool(removing, false) && Editable(root, locked, player));
        }

        /// <summary>
        /// Passes when the lock flag is off, when no creator is recorded, or when the player is the
        /// creator.
        /// </summary>
        internal static bool Editable(ZDO root, string locked, long player) =>
            root != null && (!root.GetBool(locked, false) || root.GetLong(ZDOVars.s_creator, 0L) == 0 ||
                root.GetLong(ZDOVars.s_creator, 0L) == player);

        // Private Area's public authorisation helper is instance-bound, so it needs a live terminal.  This
        // saved-world mirror applies the same enabled/radius/access rule directly: the creator or a direct
        // allow-list entry passes.
        internal static bool WardAllows(Vector3 position, long player)
        {
            // Distance is horizontal only and strictly inside the radius. Any covering ward whose
            // creator or permitted entries include the player allows at once. A covering ward that
            // does not list the player does not deny by itself; the position is refused only if at
            // least one ward covers it and none grants.
            var objects = ObjectsById;
            if (objects == null || !ZNetScene.instance || !MotionAuthority.Finite(position)) return false;
            var protectedArea = false;
            foreach (var zdo in objects.Values)
            {
                if (zdo == null || !zdo.IsValid() || !zdo.GetBool(ZDOVars.s_enabled, false)) continue;
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                var ward = prefab ? prefab.GetComponent<PrivateArea>() : null;
                if (!ward) continue;
                var delta = zdo.GetPosition() - position;
                // Example: radius 10 and delta (6, 50, 8) give 36 + 64 = 100, which is not below
                // 100, so the ward does not cover the point; height is ignored.
                if (delta.x * delta.x + delta.z * delta.z >= ward.m_radius * ward.m_radius) continue;
                protectedArea = true;
                if (zdo.GetLong(ZDOVars.s_creator, 0L) == player) return true;
                var count = zdo.GetInt(ZDOVars.s_permitted, 0);
                if (count < 0 || count > 10000) return false; // malformed ward: fail closed
                // Permitted entries are read from keys made of the "pu_id" prefix plus the index.
                for (var i = 0; i < count; i++) if (zdo.GetLong("pu_id" + i, 0L) == player) return true;
            }
            return !protectedArea;
        }

    }
}
