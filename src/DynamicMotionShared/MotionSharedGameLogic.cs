/*
 * Shared logic for moving assemblies in a BepInEx plugin: saved collision data is checked against
 * geometry and a member fingerprint, and rigid bodies are carried through a frame's rigid move.
 * Removal runs as a stepped handshake, one acknowledged phase per member, with the root last.
 * Streaming hooks keep root objects at the front of sync and scene lists. Surface boxes are
 * checked for containment and merged. Static caches in MotionStreaming and the thread-static flags
 * in SupportEvaluation are shared by every caller. The thread-static flags must be restored in
 * reverse order of entry.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;


namespace DynamicMotionShared
{
    [Serializable] internal sealed class CollisionProfiles {
        public int Version=1; public string Geometry; public int MemberCount; public string InputSignature; public CollisionProfile[]Links;
        /// <summary>
        /// A cabin matches only with a positive member count equal to the stored one and a
        /// non-empty, identical input signature.
        /// </summary>
        internal bool MatchesCabin(int count,string signature){return count>0&&MemberCount==count&&!string.IsNullOrEmpty(InputSignature)&&InputSignature==signature;}
        /// <summary>
        /// Inputs are sorted ordinally before joining with "|", so the same set in any order gives
        /// the same 64-character uppercase hex SHA-256.
        /// </summary>
        internal static string Fingerprint(IEnumerable<string> inputs){var joined=string.Join("|",inputs.OrderBy(s=>s,StringComparer.Ordinal));using(SHA256 hash=SHA256.Create())return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(joined))).Replace("-","");}
        internal string Serialize(){return JsonUtility.ToJson(this);}
        /// <summary>
        /// Returns null on empty text, text over 64000 characters, a parse exception, a version
        /// other than 1, a geometry mismatch, a link count other than count, or any null or invalid
        /// link.
        /// </summary>
        internal static CollisionProfiles Read(string text,string geometry,int count){
            if(string.IsNullOrEmpty(text)||text.Length>64000)return null;
            try{var p=JsonUtility.FromJson<CollisionProfiles>(text);if(p==null||p.Version!=1||p.Geometry!=geometry||p.Links==null||p.Links.Length!=count)return null;
                foreach(var l in p.Links)if(l==null||!l.Valid)return null;return p;}catch{return null;}
        }
    }
    internal static class MotionContact {
        /// <summary>
        /// On the ground, riding depends only on whether that ground belongs to the assembly; in
        /// the air, the previous riding state is kept.
        /// </summary>
        internal static bool CanRide(bool grounded,bool ownedGround,bool alreadyRiding){return grounded?ownedGround:alreadyRiding;}
        /// <summary>
        /// Puts the point in the old local frame, then re-applies the new pose. With the old pose
        /// at the origin with no rotation, and the new pose at (1,0,0) with a 90° yaw, point
        /// (1,0,0) maps to (1,0,-1), a delta of (0,0,-1).
        /// </summary>
        internal static Vector3 PointDelta(Vector3 point,Vector3 oldPosition,Quaternion oldRotation,Vector3 newPosition,Quaternion newRotation){return newPosition+(newRotation*(Quaternion.Inverse(oldRotation)*(point-oldPosition)))-point;}
        /// <summary>
        /// Kinematic or missing bodies are left alone; moves under 1e-5 units (squared 1e-10) or
        /// non-finite deltas are dropped, and the position is set directly.
        /// </summary>
        internal static void Carry(Rigidbody body,Vector3 oldPosition,Quaternion oldRotation,Vector3 newPosition,Quaternion newRotation){if(!body||body.isKinematic)return;Vector3 delta=PointDelta(body.position,oldPosition,oldRotation,newPosition,newRotation);if(MotionAuthority.Finite(delta)&&delta.sqrMagnitude>0.0000000001f)body.position+=delta;}
    }
    internal static class SupportEvaluation {
        /// <summary>
        /// Per-thread flags; Enter returns the previous values so nested evaluations restore them
        /// when Exit is given that returned State.
        /// </summary>
        [ThreadStatic] internal static bool Active,MovingAssembly;
        internal struct State{internal bool Active;internal bool Moving;}
        internal static State Enter(bool moving){State s=new State{Active=Active,Moving=MovingAssembly};Active=true;MovingAssembly=moving;return s;}
        internal static void Exit(State state){Active=state.Active;MovingAssembly=state.Moving;}
    }
    internal static class MotionDismantle{
        private static readonly FieldInfo Privacy=AccessTools.Field(typeof(Container),"m_privacy");
        private static readonly MethodInfo PieceRemoval=AccessTools.Method(typeof(Piece),("Can"+"BeRemoved"));
        private static readonly MethodInfo ContainerRemoval=AccessTools.Method(typeof(Container),("Can"+"BeRemoved"));
        /// <summary>
        /// True at once when the normal rule allows removal. Otherwise only an exact Container type
        /// qualifies (subclasses fail), and a missing privacy field also blocks removal.
        /// </summary>
        internal static bool CanRemove(Piece piece){
            if(!piece)return false;
            if(piece.CanBeRemoved()) return true;
            Container container=piece.GetComponentInChildren<Container>();
            if(!container||container.GetType()!=typeof(Container)||Privacy==null||Convert.ToInt32(Privacy.GetValue(container))!=0||container.GetInventory()==null||container.GetInventory().NrOfItems()<=0)return false;
            // Only accept non-empty public containers while neither removal rule is patched.
            return PieceRemoval!=null&&ContainerRemoval!=null&&
                (HarmonyLib.Harmony.GetPatchInfo(PieceRemoval)?.Owners.Count??0)==0&&
                (HarmonyLib.Harmony.GetPatchInfo(ContainerRemoval)?.Owners.Count??0)==0;
        }
    }
    internal static class MotionEditorInput {
        /// <summary>
        /// True when the hovered object or its piece root holds a Container (inactive children
        /// included), or any behaviour whose namespace or assembly name starts with
        /// "DynamicStorage".
        /// </summary>
        internal static bool StorageTarget(GameObject hover){
            if(!hover)return false;var piece=hover.GetComponentInParent<Piece>();var root=piece?piece.gameObject:hover;
            if(hover.GetComponentInParent<Container>()||root.GetComponentInChildren<Container>(true))return true;
            foreach(var b in root.GetComponentsInChildren<MonoBehaviour>(true)){if(!b)continue;var t=b.GetType();if((t.Namespace??"").StartsWith("DynamicStorage",StringComparison.Ordinal)||t.Assembly.GetName().Name.StartsWith("DynamicStorage",StringComparison.Ordinal))return true;}
            return false;
        }
        /// <summary>
        /// Every loaded assembly is searched for each named type. A static IsOpen of true, or a
        /// static ClosedFrame equal to the current frame, counts as busy, so a window closed this
        /// frame still blocks input.
        /// </summary>
        internal static bool PlatformWindowBusy{get{
            foreach(string name in new[]{"DynamicPlatforms.LiftEditor","DynamicPlatforms.LiftPanel","DynamicBridges.BridgeEditor"})
                foreach(var asm in AppDomain.CurrentDomain.GetAssemblies()){
                    var type=asm.GetType(name,false);if(type==null)continue;
                    try{
                        var open=type.GetProperty("IsOpen",BindingFlags.Public|BindingFlags.Static|BindingFlags.NonPublic);
                        if(open!=null&&(bool?)open.GetValue(null,null)==true)return true;
                        var frame=type.GetField("ClosedFrame",BindingFlags.Public|BindingFlags.Static|BindingFlags.NonPublic);
                        if(frame!=null&&(int?)frame.GetValue(null)==Time.frameCount)return true;
                    }catch{}
                }
            return false;
        }}
        /// <summary>
        /// Hides the window of any loaded plugin whose type is named ConfigurationManager, through
        /// its DisplayingWindow property, when that is a writable bool.
        /// </summary>
        internal static void CloseConfigurationManager(){
            foreach(var info in Chainloader.PluginInfos.Values){
                var instance=info.Instance;if(instance==null||instance.GetType().Name!="ConfigurationManager")continue;
                var property=instance.GetType().GetProperty("DisplayingWindow");
                try{ if(property!=null&&property.CanWrite&&property.PropertyType==typeof(bool))property.SetValue(instance,false,null);}catch{}
            }
        }
    }
    internal sealed class EditorMenuAction{
        /// <summary>
        /// Treats a bool setting as a button: setting it true records one request in requested.
        /// </summary>
        private readonly BepInEx.Configuration.ConfigEntry<bool> entry;private int requested;
        /// <summary>
        /// The entry is reset to false at construction so a saved true is not taken as a press.
        /// </summary>
        internal EditorMenuAction(BepInEx.Configuration.ConfigEntry<bool> setting){entry=setting;entry.Value=false;entry.SettingChanged+=(_,__)=>{if(entry.Value)System.Threading.Interlocked.Exchange(ref requested,1);};}
        /// <summary>
        /// Several presses before one Consume collapse into a single true. Resetting the entry to
        /// false raises SettingChanged, but a false value does not add a request.
        /// </summary>
        internal bool Consume(){if(System.Threading.Interlocked.Exchange(ref requested,0)==0)return false;entry.Value=false;return true;}
    }
    internal static class MotionPlacement {
        /// <summary>
        /// One buffer for every call, so overlaps past 128 are not seen and calls must not overlap.
        /// </summary>
        private static readonly Collider[] hits=new Collider[128];
        internal static bool Touches(GameObject placing,Func<Collider,bool>owns){
            if(!placing)return false;
            foreach(var source in placing.GetComponentsInChildren<Collider>(true)){
                // Each active, non-trigger collider is tested with its bounds in the placing
                // root's local space.
                Bounds bounds;if(!source||source.isTrigger||!source.gameObject.activeInHierarchy||!CollisionProfile.TryLocalBounds(source,placing.transform,out bounds))continue;
                Vector3 worldCenter=placing.transform.TransformPoint(bounds.center);
                Vector3 scale=placing.transform.lossyScale;
                // Extents are scaled by the absolute lossy scale and padded by 0.08 on each side,
                // so near misses are still found.
                var half=Vector3.Scale(bounds.extents,new Vector3(Mathf.Abs(scale.x),Mathf.Abs(scale.y),Mathf.Abs(scale.z)))+Vector3.one*0.08f;
                if(!MotionAuthority.Finite(worldCenter)||!MotionAuthority.Finite(half))continue;
                int count=Physics.OverlapBoxNonAlloc(worldCenter,half,hits,placing.transform.rotation,LayerMask.GetMask("piece","piece_nonsolid"),QueryTriggerInteraction.Ignore);
                for(int index=0;index<count;index++){
                    var other=hits[index];if(!other||!other.enabled||other.isTrigger||other.transform.IsChildOf(placing.transform)||!owns(other))continue;
                    Vector3 direction;float distance;
                    if(Physics.ComputePenetration(source,source.transform.position,source.transform.rotation,other,other.transform.position,other.transform.rotation,out direction,out distance))return true;
                    // Without penetration, a bounds corner within contact distance still counts as touching.
                    for(int corner=0;corner<8;corner++){
                        // The low three bits pick min or max per axis: corner 5 (binary 101) is
                        // max x, min y, max z.
                        Vector3 local=new Vector3((corner&1)==0?bounds.min.x:bounds.max.x,(corner&2)==0?bounds.min.y:bounds.max.y,(corner&4)==0?bounds.min.z:bounds.max.z);
                        Vector3 point=placing.transform.TransformPoint(local);
                        // 0.0064 is 0.08 squared, the same contact distance as the box padding.
                        if((other.ClosestPoint(point)-point).sqrMagnitude<=0.0064f)return true;
                    }
                }
            }
            return false;
        }
    }
    /// <summary>
    /// Step order: Schedule with the root owner and reply with BeginAcknowledged for phase 0. Then,
    /// for each member and lastly the root, Schedule and ObserveRemoved. Phase k+1 stands for
    /// member k.
    /// </summary>
    internal sealed class MotionRemovalSequence{
        internal readonly string Token;internal readonly long RootOwner;internal readonly ZDOID Root;
        private readonly ZDOID[]pieces;internal int Cursor{get;private set;}internal bool Begun{get;private set;}
        internal bool Waiting{get;private set;}internal bool Stopped{get;private set;}internal long Recipient{get;private set;}internal int Phase{get;private set;}
        /// <summary>
        /// Current returns Root when Cursor equals the member count, so the sequence ends only
        /// after the root is also observed removed.
        /// </summary>
        internal bool Finished{get{return Begun&&Cursor>pieces.Length;}}
        internal ZDOID Current{get{return Cursor<pieces.Length?pieces[Cursor]:Root;}}
        internal MotionRemovalSequence(string token,long owner,ZDOID root,IEnumerable<ZDOID> members){
            Guid guid;if(!Guid.TryParseExact(token,"N",out guid)||owner==0L||root==ZDOID.None)throw new ArgumentException("Invalid removal ticket.");
            // Members must be distinct, non-empty and different from the root; otherwise
            // construction throws.
            pieces=members.ToArray();if(pieces.Any(p=>p==ZDOID.None||p==root)||pieces.Distinct().Count()!=pieces.Length)throw new ArgumentException("Invalid removal membership.");
            Token=token;RootOwner=owner;Root=root;
        }
        /// <summary>
        /// A single owner mismatch stops the sequence for good.
        /// </summary>
        internal bool CheckOwner(long owner){if(owner!=RootOwner)Stopped=true;return!Stopped;}
        internal bool Schedule(long recipient){
            // Only one step can wait at a time, and before Begin only the root owner may be
            // scheduled.
            if(Stopped||Finished||Waiting||recipient==0L||!Begun&&recipient!=RootOwner)return false;
            Recipient=recipient;Phase=Begun?Cursor+1:0;Waiting=true;return true;
        }
        internal bool AcceptReply(long sender,string token,int phase){return!Stopped&&Waiting&&sender==Recipient&&token==Token&&phase==Phase;}
        /// <summary>
        /// Only the phase-0 reply from the scheduled recipient, with the matching token, starts the
        /// sequence, and only once.
        /// </summary>
        internal bool BeginAcknowledged(long sender,string token,int phase){if(Begun||phase!=0||!AcceptReply(sender,token,phase))return false;Begun=true;Waiting=false;return true;}
        /// <summary>
        /// Only the id now expected advances the cursor, and only while a step is waiting.
        /// </summary>
        internal bool ObserveRemoved(ZDOID id){if(Stopped||!Begun||!Waiting||Finished||id!=Current)return false;Cursor++;Waiting=false;return true;}
        internal bool MatchesRemaining(IEnumerable<ZDOID> savedMembers){
            // Compares saved ids with the members still left from the cursor on. Duplicates in
            // saved fail; once the cursor reaches the root, only an empty list matches.
            ZDOID[] saved=savedMembers.ToArray();ZDOID[] live=pieces.Skip(Math.Min(Cursor,pieces.Length)).ToArray();
            return saved.Length==live.Length&&saved.Distinct().Count()==saved.Length&&new HashSet<ZDOID>(live).SetEquals(saved);
        }
        internal void Stop(){Stopped=true;}
    }
    internal static class MotionStreaming {
        /// <summary>
        /// Member key holding a direct reference to its root.
        /// </summary>
        internal const string RootReference="motion_root_v1";
        private static string association;private static string keyName;private static int rootPrefab;
        private static readonly Dictionary<string,ZDO> roots=new Dictionary<string, ZDO>();
        private static readonly HashSet<ZDOID> requiredIds=new HashSet<ZDOID>();
        private static readonly List<ZDO> requiredRoots=new List<ZDO>();
        /// <summary>
        /// The index is rebuilt when the world instance changes or its two-second throttle ends.
        /// </summary>
        private static ZDOMan world;private static float nextIndex;

        internal static void Install(Harmony harmony,string prefab,string associationKey,string rootKey){
            // The root prefab is kept as a stable hash of its name, compared with each object's
            // prefab id.
            association=associationKey;keyName=rootKey;rootPrefab=prefab.GetStableHashCode();
            var sync=AccessTools.Method(typeof(ZDOMan),("CreateSyncList"));
            var create=AccessTools.Method(typeof(ZNetScene),("CreateObjects"));
            var remove=AccessTools.Method(typeof(ZNetScene),("RemoveObjects"));
            if(sync!=null)harmony.Patch(sync,postfix:new HarmonyMethod(typeof(MotionStreaming),"SyncPostfix"));
            if(create!=null)harmony.Patch(create,prefix:new HarmonyMethod(typeof(MotionStreaming),"ScenePrefix"));
            if(remove!=null)harmony.Patch(remove,prefix:new HarmonyMethod(typeof(MotionStreaming),"ScenePrefix"));
            // Missing hooks are logged, not thrown; the patches that were found stay in place.
            if(sync==null||create==null||remove==null)
                Jotunn.Logger.LogWarning("Moving assembly streaming hooks unavailable; unload/reload testing is required.");
        }
        private static void IndexLegacyRoots(){
            if(world==ZDOMan.instance&&Time.unscaledTime<nextIndex)return;
            world=ZDOMan.instance;nextIndex=Time.unscaledTime+2f;roots.Clear();
            var saved=SavedMotionWorld.ObjectsById;if(saved==null)return;
            foreach(ZDO z in saved.Values)if(z!=null&&z.IsValid()&&z.GetPrefab()==rootPrefab){
                string token=z.GetString(keyName,"");
                // A token seen twice maps to null, so an ambiguous root is never returned.
                if(token.Length!=0)roots[token]=roots.ContainsKey(token)?null:z;
            }
        }
        private static ZDO Root(ZDO member){
            if(member==null||!member.IsValid())return null;
            string guid=member.GetString(association,"");
            if(guid.Length==0)return null;
            // The direct reference is used only when it points at a valid root prefab carrying the
            // same key; otherwise lookup falls back to the token index.
            ZDO root=ZDOMan.instance?.GetZDO(member.GetZDOID(RootReference));
            if(root!=null&&root.IsValid()&&root.GetPrefab()==rootPrefab&&root.GetString(keyName,"")==guid)
                return root;
            IndexLegacyRoots();
            if(!roots.TryGetValue(guid,out root)||root==null||!root.IsValid())return null;
            return root;
        }
        private static void AddRoots(List<ZDO>relevant,List<ZDO>additional=null){
            if(relevant==null||ZDOMan.instance==null)return;
            requiredIds.Clear();requiredRoots.Clear();
            // Roots are gathered once each, in the order their members appear, relevant first and
            // then additional.
            for(int count=relevant.Count,index=0;index<count;index++){ZDO root=Root(relevant[index]);if(root!=null&&requiredIds.Add(root.m_uid))requiredRoots.Add(root);}
            if(additional!=null)foreach(ZDO candidate in additional){ZDO root=Root(candidate);if(root!=null&&requiredIds.Add(root.m_uid))requiredRoots.Add(root);}
            if(requiredRoots.Count==0)return;
            // Place the required roots at the front of the list.
            relevant.RemoveAll(zdo=>zdo!=null&&requiredIds.Contains(zdo.m_uid));
            relevant.InsertRange(0,requiredRoots);
        }
        /// <summary>
        /// Runs only on the server; __1 is the patched method's second argument, the list being
        /// built.
        /// </summary>
        private static void SyncPostfix(List<ZDO>__1){if(ZNet.instance!=null&&ZNet.instance.IsServer())AddRoots(__1);}
        /// <summary>
        /// Roots needed by objects in either list are moved to the front of the first one.
        /// </summary>
        private static void ScenePrefix(List<ZDO>__0,List<ZDO>__1){AddRoots(__0,__1);}
    }
    [Serializable] internal sealed class SurfaceBox{
        public Vector3 Center;public Vector3 Size;public float Yaw;public int Kind;
        internal Quaternion Rotation{get{return Quaternion.Euler(0f,Yaw,0f);}}
        /// <summary>
        /// Yaw must lie in [-90, 90], Kind must be 0 or 1, sizes positive, and the center and size
        /// magnitudes under 1000.
        /// </summary>
        internal bool Valid{get{return MotionAuthority.Finite(Center)&&MotionAuthority.Finite(Size)&&!float.IsNaN(Yaw)&&!float.IsInfinity(Yaw)&&Yaw>=-90f&&Yaw<=90f&&(Kind==0||Kind==1)&&Size.x>0f&&Size.y>0f&&Size.z>0f&&Size.sqrMagnitude<1000000f&&Center.sqrMagnitude<1000000f;}}
        /// <summary>
        /// Values are rounded to three decimals in invariant culture: kind 0, yaw 45, center
        /// (1,2,3), size (1,1,1) gives "0:45.000:1.000:2.000:3.000:1.000:1.000:1.000".
        /// </summary>
        internal string Signature{get{return Kind+":"+Number(Yaw)+":"+Number(Center.x)+":"+Number(Center.y)+":"+Number(Center.z)+":"+Number(Size.x)+":"+Number(Size.y)+":"+Number(Size.z);}}
        private static string Number(float value){return Math.Round(value,3).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);}
        internal bool Contains(SurfaceBox other){
            if(!Valid||!other.Valid||Kind!=other.Kind||Mathf.Abs(Yaw-other.Yaw)>0.0001f)return false;
            // Other's center is put into this box's yaw frame, so the test is axis-aligned.
            var local=Quaternion.Inverse(Rotation)*(other.Center-Center);
            for(int a=0;a<3;a++)if(Mathf.Abs(local[a])+other.Size[a]*.5f>Size[a]*.5f+.0001f)return false;
            return true;
        }
        /// <summary>
        /// Returns true and changes this box only when the union is itself a box: same kind and
        /// yaw, two axes equal within 1e-4, and the third overlapping or touching. Boxes at center
        /// 0 and 2 on x, each of size (2,1,1), merge into center (1,0,0) and size (4,1,1).
        /// </summary>
        internal bool Merge(SurfaceBox other){
            if(!Valid||!other.Valid||Kind!=other.Kind||Mathf.Abs(Yaw-other.Yaw)>0.0001f)return false;
            if(Contains(other))return true;
            if(other.Contains(this)){Center=other.Center;Size=other.Size;return true;}
            var local=Quaternion.Inverse(Rotation)*(other.Center-Center);
            var cmin=Size*-.5f;var cmax=Size*.5f;var omin=local-other.Size*.5f;var omax=local+other.Size*.5f;
            for(int a=0;a<3;a++){bool same=true;for(int b=0;b<3;b++)if(b!=a)same&=Mathf.Abs(cmin[b]-omin[b])<=.0001f&&Mathf.Abs(cmax[b]-omax[b])<=.0001f;if(!same)continue;
                if(omin[a]>cmax[a]+.0001f||cmin[a]>omax[a]+.0001f)continue;
                // The local midpoint is rotated back into world space to move the center.
                var min=Vector3.Min(cmin,omin);var max=Vector3.Max(cmax,omax);Center=Center+Rotation*((min+max)*.5f);Size=max-min;return true;}
            return false;
        }
    }
}
