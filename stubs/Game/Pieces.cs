// Stand-in for the game's building pieces and their parts: Piece, PieceTable, WearNTear (support, damage and
// removal), Container and Inventory, Door, Bed, Ship, TeleportWorld, CraftingStation, PrivateArea (wards), Sign,
// ItemDrop, and the HitData a blow carries.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Max, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    ZNetView m_nview;
    long m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : m_creator;

    /// <summary>A piece holding a container with items in it cannot be removed.</summary>
    public bool CanBeRemoved()
    {
        var container = GetComponentInChildren<Container>();
        return !container || container.CanBeRemoved();
    }
}

/// <summary>What a building tool can build.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

/// <summary>A blow: how much damage it does.</summary>
public class HitData
{
    public float m_damage;
}

/// <summary>
/// Health, support and removal of a piece. Support, plainly: a piece on the ground (its bottom near y = 0, or
/// touching terrain) has full support; otherwise it has the best support of the pieces it rests on (those whose
/// colliders touch it and reach lower). A piece without support breaks in its support update (every 0.5 s).
/// </summary>
public class WearNTear : MonoBehaviour
{
    public bool m_noRoofWear;
    public bool m_noSupportWear;
    public bool m_autoCreateFragments = true;
    public float m_health = 100f;
    const float MaxSupport = 100f;
    const float SupportInterval = 0.5f;

    ZNetView m_nview;
    List<Collider> m_colliders;
    float m_support = MaxSupport;
    float m_nextSupportUpdate;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register("WNTRemove", RPC_Remove);
        m_nview.Register<float>("WNTDamage", RPC_Damage);
        m_nextSupportUpdate = Time.time + SupportInterval;
    }

    void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || Time.time < m_nextSupportUpdate) return;
        m_nextSupportUpdate = Time.time + SupportInterval;
        UpdateSupport();
    }

    List<Collider> GetColliders()
    {
        if (m_colliders == null) m_colliders = GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToList();
        return m_colliders;
    }

    bool TryGetBounds(out Bounds bounds)
    {
        bounds = default;
        bool found = false;
        foreach (var collider in GetColliders())
        {
            if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
            if (!found) { bounds = collider.bounds; found = true; }
            else bounds.Encapsulate(collider.bounds);
        }
        return found;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSupport()
    {
        m_support = ComputeSupport();
        if (!HaveSupport() && !m_noSupportWear) m_nview.Destroy();
    }

    float ComputeSupport()
    {
        if (!TryGetBounds(out Bounds own) || own.min.y <= 0.1f) return GetMaxSupport();
        int terrain = LayerMask.NameToLayer("terrain");
        float best = 0f;
        var near = Physics.OverlapBox(own.center, own.extents + Vector3.one * 0.05f, Quaternion.identity,
            Physics.AllLayers & ~LayerMask.GetMask("ghost", "character"), QueryTriggerInteraction.Ignore);
        foreach (var collider in near)
        {
            if (collider.transform.IsChildOf(transform)) continue;
            if (collider.gameObject.layer == terrain) return GetMaxSupport();
            var other = collider.GetComponentInParent<WearNTear>();
            if (!other || other == this || !other.m_nview || !other.m_nview.IsValid()) continue;
            if (collider.bounds.min.y >= own.min.y - 0.05f) continue;
            best = Mathf.Max(best, other.GetSupport());
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveSupport() => m_support > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetSupport() => m_support;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetMaxSupport() => MaxSupport;

    /// <summary>A blow; the owner lowers the health saved in the ZDO and the piece breaks at 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || !m_nview || !m_nview.IsValid()) return;
        m_nview.InvokeRPC("WNTDamage", hit.m_damage);
    }

    void RPC_Damage(long sender, float damage)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || damage <= 0f) return;
        var zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health) - damage;
        zdo.Set(ZDOVars.s_health, health);
        if (health <= 0f) m_nview.Destroy();
    }

    /// <summary>Asks the owner to remove the piece (the stand-in drops nothing, so blockDrop changes nothing).</summary>
    public void Remove(bool blockDrop = false)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("WNTRemove");
    }

    /// <summary>The owner removes the piece and its ZDO, but not while a container on it is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Remove(long sender)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (GetComponentsInChildren<Container>().Any(c => c.IsInUse())) return;
        m_nview.Destroy();
    }
}

/// <summary>Items in a container; a list of stacks.</summary>
public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    internal Action m_onChanged;

    public int NrOfItems() => m_inventory.Count;

    /// <summary>Adds a stack of the item a prefab drops.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop || amount <= 0) return false;
        var item = drop.m_itemData.Clone();
        item.m_stack = amount;
        item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        m_onChanged?.Invoke();
        return true;
    }

    internal IEnumerable<ItemDrop.ItemData> Items => m_inventory;
}

/// <summary>A chest: its inventory is saved in the ZDO; it is in use while opened.</summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Public }

    public string m_name = "Container";
    public PrivacySetting m_privacy = PrivacySetting.Public;
    ZNetView m_nview;
    Inventory m_inventory;
    bool m_open;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory();
        if (!m_nview || !m_nview.IsValid()) return;
        foreach (var entry in m_nview.GetZDO().GetString("items", "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = entry.Split(':');
            if (parts.Length == 2 && int.TryParse(parts[1], out int amount) && ZNetScene.instance)
                m_inventory.AddItem(ZNetScene.instance.GetPrefab(parts[0]), amount);
        }
        m_inventory.m_onChanged = Save;
    }

    void Save()
    {
        if (m_nview && m_nview.IsValid())
            m_nview.GetZDO().Set("items", string.Join(";", m_inventory.Items.Select(i => i.m_dropPrefab.name + ":" + i.m_stack)));
    }

    void OnDestroy() { if (m_open) Close(); }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_inUse, false);

    public bool CanBeRemoved() => m_inventory == null || m_inventory.NrOfItems() == 0;

    /// <summary>Opens the chest: it is in use until closed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid()) return false;
        if (IsInUse() && !m_open)
        {
            character.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return false;
        }
        m_open = true;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, true);
        return true;
    }

    /// <summary>Stand-in only: the player closes the chest (the game does it when its window closes).</summary>
    public void Close()
    {
        m_open = false;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, false);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_name + (m_inventory != null && m_inventory.NrOfItems() == 0 ? " (empty)" : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
    public string GetHoverName() => m_name;
}

/// <summary>A door: Use opens and closes it (the state is saved in the ZDO).</summary>
public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Door";
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid()) return false;
        m_nview.GetZDO().Set("state", m_nview.GetZDO().GetInt("state", 0) == 0 ? 1 : 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";
    public string GetHoverName() => m_name;
}

/// <summary>A bed: Use makes it the user's (the owner's id is saved in the ZDO).</summary>
public class Bed : MonoBehaviour, Hoverable, Interactable
{
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player) || !m_nview || !m_nview.IsValid()) return false;
        m_nview.GetZDO().Set("owner", player.GetPlayerID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => "$piece_bed\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";
    public string GetHoverName() => "$piece_bed";
}

/// <summary>A boat (its body is a non-kinematic Rigidbody).</summary>
public class Ship : MonoBehaviour { }

/// <summary>A portal.</summary>
public class TeleportWorld : MonoBehaviour, Hoverable
{
    public string GetHoverText() => "$piece_portal";
    public string GetHoverName() => "$piece_portal";
}

/// <summary>A workbench or other crafting station.</summary>
public class CraftingStation : MonoBehaviour, Hoverable
{
    public string m_name = "";
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}

/// <summary>
/// A ward: while enabled (saved under ZDOVars.s_enabled) it keeps everyone but its creator and the players on its
/// permitted list (a count under ZDOVars.s_permitted, ids under "pu_id" + index) from building and removing within its
/// radius. Use by the creator turns it on and off; Use by another player puts them on or off the list.
/// </summary>
public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_guardstone";
    public float m_radius = 32f;
    static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    ZNetView m_nview;
    Piece m_piece;

    static PrivateArea() { EngineLoop.Resetting += () => m_allAreas.Clear(); }

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview && m_nview.IsValid()) m_allAreas.Add(this);
    }

    void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled, false);

    bool IsPermitted(long playerID) => m_piece && m_piece.GetCreator() == playerID || Permitted().Contains(playerID);

    List<long> Permitted()
    {
        var zdo = m_nview.GetZDO();
        var permitted = new List<long>();
        int count = zdo.GetInt(ZDOVars.s_permitted, 0);
        for (int i = 0; i < count; i++) permitted.Add(zdo.GetLong("pu_id" + i, 0L));
        return permitted;
    }

    bool Covers(Vector3 point, float radius)
    {
        var delta = point - transform.position;
        float reach = m_radius + radius;
        return delta.x * delta.x + delta.z * delta.z < reach * reach;
    }

    /// <summary>Whether the local player may build and remove at a point.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true)
    {
        long player = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (var area in m_allAreas)
            if (area && area.IsEnabled() && area.Covers(point, radius) && !area.IsPermitted(player)) return false;
        return true;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player) || !m_nview || !m_nview.IsValid()) return false;
        var zdo = m_nview.GetZDO();
        long id = player.GetPlayerID();
        if (m_piece && m_piece.GetCreator() == id)
        {
            zdo.Set(ZDOVars.s_enabled, !IsEnabled());
            return true;
        }
        var permitted = Permitted();
        if (!permitted.Remove(id)) permitted.Add(id);
        zdo.Set(ZDOVars.s_permitted, permitted.Count);
        for (int i = 0; i < permitted.Count; i++) zdo.Set("pu_id" + i, permitted[i]);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_name + (IsEnabled() ? " (on)" : " (off)") + "\n[<color=yellow><b>$KEY_Use</b></color>] "
        + (IsEnabled() ? "$piece_guardstone_deactivate" : "$piece_guardstone_activate");
    public string GetHoverName() => m_name;
}

/// <summary>A sign: its text (saved in the ZDO) is shown on its label.</summary>
public class Sign : MonoBehaviour, Hoverable
{
    public TextMeshPro m_textWidget;
    public string m_name = "$piece_sign";
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_textWidget && m_nview && m_nview.IsValid()) m_textWidget.text = m_nview.GetZDO().GetString("text", "");
    }

    public string GetHoverText() => m_nview && m_nview.IsValid() ? "\"" + m_nview.GetZDO().GetString("text", "") + "\"" : m_name;
    public string GetHoverName() => m_name;
}

/// <summary>An item lying in the world, and the item data it carries.</summary>
public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class SharedData
    {
        public string m_name = "";
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();
}
