// Stand-in for the game's characters: Character (ground contact found by a short downward ray), Humanoid, and
// Player (the local player: aim and hover, messages, using things, and the hammer's build and removal flow).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    bool m_groundContact;
    Collider m_lastGroundCollider;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    protected virtual void FixedUpdate()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateGroundContact(Time.fixedDeltaTime);
        // The owner keeps the saved pose current, as the game's transform sync does.
        m_nview.GetZDO().SetPosition(transform.position);
        m_nview.GetZDO().SetRotation(transform.rotation);
    }

    /// <summary>What the character stands on: a ray from a little above the feet to a little below them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGroundContact(float dt)
    {
        var ray = new Ray(transform.position + Vector3.up * 0.3f, Vector3.down);
        m_groundContact = RaycastFirst(ray, 0.6f, GroundMask, transform, out RaycastHit hit);
        if (m_groundContact) m_lastGroundCollider = hit.collider;
    }

    public bool IsOnGround() => m_groundContact;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;

    public virtual void Message(MessageHud.MessageType type, string msg) { }

    internal static int GroundMask => Physics.DefaultRaycastLayers & ~LayerMask.GetMask("ghost", "character");

    /// <summary>The nearest hit along the ray that is not under the ignored transform.</summary>
    internal static bool RaycastFirst(Ray ray, float maxDistance, int mask, Transform ignore, out RaycastHit hit)
    {
        Vector3 origin = ray.origin, direction = ray.direction.normalized;
        float travelled = 0f;
        for (int i = 0; i < 16 && travelled < maxDistance; i++)
        {
            if (!Physics.Raycast(origin, direction, out hit, maxDistance - travelled, mask, QueryTriggerInteraction.Ignore)) return false;
            if (!ignore || !hit.collider.transform.IsChildOf(ignore))
            {
                hit.distance += travelled;
                return true;
            }
            float step = hit.distance + 0.01f;
            origin += direction * step;
            travelled += step;
        }
        hit = default;
        return false;
    }
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, NoRayHits, PrivateZone }

    public static Player m_localPlayer;
    const float EyeHeight = 1.6f;
    const float AimDistance = 50f;

    internal PieceTable m_buildPieces;
    Piece m_buildPiece;
    float m_placeYaw;
    GameObject m_placementGhost;
    Piece m_ghostSource;
    PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    bool m_placementGhostValid;
    GameObject m_lastPlaced;
    GameObject m_hovering;
    Vector3 m_lookDirection;
    bool m_aimFixed;
    Ray m_aimRay;

    static Player() { EngineLoop.Resetting += () => m_localPlayer = null; }

    void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost) Destroy(m_placementGhost);
    }

    void Update()
    {
        if (m_localPlayer != this) return;
        UpdateHover();
        if (m_buildPiece) UpdatePlacementGhost(false);
        if (ZInput.GetButtonDown("Use") && m_hovering && !InputBlocked) Interact(m_hovering, false, false);
    }

    // A window of the modding library that takes input keeps the player from acting.
    static bool InputBlocked => Jotunn.Managers.GUIManager.InputBlockCount > 0;

    void LateUpdate()
    {
        if (m_localPlayer == this) SyncCamera();
    }

    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID", 0L) : 0L;

    public override void Message(MessageHud.MessageType type, string msg)
    {
        if (m_localPlayer == this && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg);
    }

    public GameObject GetHoverObject() => m_hovering;

    #region Aim and hover
    Vector3 EyePoint => transform.position + Vector3.up * EyeHeight;

    /// <summary>Where the player looks: a ray from the eye (it moves with the player) or a fixed ray.</summary>
    Ray AimRay()
    {
        if (m_aimFixed) return m_aimRay;
        var direction = m_lookDirection.sqrMagnitude > 1e-8f ? m_lookDirection : transform.forward;
        return new Ray(EyePoint, direction);
    }

    void UpdateHover()
    {
        m_hovering = RaycastFirst(AimRay(), AimDistance, Physics.DefaultRaycastLayers & ~LayerMask.GetMask("ghost"), transform, out RaycastHit hit)
            ? hit.collider.gameObject : null;
    }

    void SyncCamera()
    {
        var camera = Camera.main;
        if (!camera) return;
        var ray = AimRay();
        var up = Mathf.Abs(ray.direction.normalized.y) > 0.999f ? Vector3.forward : Vector3.up;
        camera.transform.SetPositionAndRotation(ray.origin, Quaternion.LookRotation(ray.direction, up));
    }

    /// <summary>Stand-in only: look from the eye at a point (the hover object and the camera follow at once).</summary>
    public void LookAt(Vector3 point)
    {
        m_aimFixed = false;
        m_lookDirection = (point - EyePoint).normalized;
        UpdateHover();
        SyncCamera();
    }

    /// <summary>Stand-in only: aim along a fixed world ray (hover, placement and camera use it).</summary>
    public void SetAim(Ray ray)
    {
        m_aimFixed = true;
        m_aimRay = new Ray(ray.origin, ray.direction);
        UpdateHover();
        SyncCamera();
    }

    /// <summary>Stand-in only: stand at a point, on the surface within a metre below or above it if there is one.</summary>
    public void StandAt(Vector3 point)
    {
        if (transform.parent) transform.SetParent(null, true);
        if (RaycastFirst(new Ray(point + Vector3.up, Vector3.down), 2f, GroundMask, transform, out RaycastHit hit)) point.y = hit.point.y;
        transform.position = point;
        if (m_body) m_body.velocity = Vector3.zero;
        UpdateHover();
        SyncCamera();
    }

    /// <summary>Stand-in only: the hover text of what the player looks at, as the HUD shows it.</summary>
    public string GetHoverText()
    {
        var hoverable = m_hovering ? m_hovering.GetComponentInParent<Hoverable>() : null;
        var text = hoverable != null ? hoverable.GetHoverText() : "";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    bool Interact(GameObject go, bool hold, bool alt)
    {
        var interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }
    #endregion

    #region Building
    public bool PlacementGhostValid => m_placementGhost && m_placementGhost.activeSelf && m_placementGhostValid;

    /// <summary>Stand-in only: select a piece of the equipped hammer by prefab name (null leaves placement mode).</summary>
    public bool SelectPiece(string prefabName)
    {
        Piece found = null;
        if (!string.IsNullOrEmpty(prefabName) && m_buildPieces)
            foreach (var prefab in m_buildPieces.m_pieces)
                if (prefab && prefab.name == prefabName) { found = prefab.GetComponent<Piece>(); break; }
        m_buildPiece = found;
        if (!found) EndPlacement();
        return found;
    }

    /// <summary>Stand-in only: leave placement mode; the ghost goes.</summary>
    public void EndPlacement()
    {
        m_buildPiece = null;
        m_ghostSource = null;
        if (m_placementGhost) DestroyImmediate(m_placementGhost);
        m_placementGhost = null;
    }

    /// <summary>Stand-in only: select the piece and aim straight down at the point; the ghost shows there (yaw in degrees).</summary>
    public GameObject PreviewPiece(string prefabName, Vector3 point, float yaw = 0f)
    {
        if (!SelectPiece(prefabName)) return null;
        m_placeYaw = yaw;
        SetAim(new Ray(point + Vector3.up, Vector3.down));
        UpdatePlacementGhost(false);
        return m_placementGhost;
    }

    /// <summary>
    /// Stand-in only: build a hammer piece at a point as the game does (ghost, then place); the aim is restored and
    /// placement mode left afterwards. Returns the new piece, or null when placement was refused.
    /// </summary>
    public GameObject BuildAt(string prefabName, Vector3 point, float yaw = 0f)
    {
        bool fixedBefore = m_aimFixed;
        Ray rayBefore = m_aimRay;
        try
        {
            if (!PreviewPiece(prefabName, point, yaw)) return null;
            m_lastPlaced = null;
            TryPlacePiece(m_buildPiece);
            return m_lastPlaced;
        }
        finally
        {
            EndPlacement();
            m_aimFixed = fixedBefore;
            m_aimRay = rayBefore;
            UpdateHover();
            SyncCamera();
        }
    }

    /// <summary>Stand-in only: remove what the player looks at with the hammer.</summary>
    public bool RemoveHovered()
    {
        UpdateHover();
        return RemovePiece();
    }

    void SetupPlacementGhost()
    {
        if (m_placementGhost) DestroyImmediate(m_placementGhost);
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_placementGhost = Instantiate(m_buildPiece.gameObject, AimRay().origin, Quaternion.Euler(0f, m_placeYaw, 0f));
            m_placementGhost.name = m_buildPiece.gameObject.name;
        }
        finally { ZNetView.m_forceDisableInit = false; }
        m_ghostSource = m_buildPiece;
        // Ghosts live on their own layer so that rays and piece queries pass through them.
        int ghostLayer = LayerMask.NameToLayer("ghost");
        foreach (var part in m_placementGhost.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = ghostLayer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!m_buildPiece)
        {
            if (m_placementGhost) EndPlacement();
            return;
        }
        if (!m_placementGhost || m_ghostSource != m_buildPiece) SetupPlacementGhost();
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece onPiece, out Collider surface, false))
        {
            m_placementStatus = PlacementStatus.NoRayHits;
            m_placementGhost.SetActive(false);
            SetPlacementGhostValid(false);
            return;
        }
        m_placementGhost.transform.SetPositionAndRotation(point, Quaternion.Euler(0f, m_placeYaw, 0f));
        m_placementGhost.SetActive(true);
        m_placementStatus = PlacementStatus.Valid;
        if (!PrivateArea.CheckAccess(point, 0f, flashGuardStone)) m_placementStatus = PlacementStatus.PrivateZone;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    private void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

    /// <summary>The surface under the aim; colliders of moving bodies are not ground to build on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Collider surface, bool water)
    {
        point = Vector3.zero;
        normal = Vector3.up;
        piece = null;
        surface = null;
        if (!RaycastFirst(AimRay(), AimDistance, GroundMask, transform, out RaycastHit hit)) return false;
        surface = hit.collider;
        if (surface.attachedRigidbody) return false;
        point = hit.point;
        normal = hit.normal;
        piece = surface.GetComponentInParent<Piece>();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        if (!piece) return false;
        if (!m_placementGhost || !m_placementGhost.activeSelf || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, m_placementStatus == PlacementStatus.PrivateZone ? "$msg_privatezone" : "$msg_invalidplacement");
            return false;
        }
        // The stand-in player builds without spending resources.
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true);
        return m_lastPlaced;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        var placed = Instantiate(piece.gameObject, pos, rot);
        m_lastPlaced = placed;
        var newPiece = placed.GetComponent<Piece>();
        if (newPiece) newPiece.SetCreator(GetPlayerID());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CheckCanRemovePiece(Piece piece)
    {
        if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true))
        {
            Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RemovePiece()
    {
        var piece = m_hovering ? m_hovering.GetComponentInParent<Piece>() : null;
        if (!piece || !CheckCanRemovePiece(piece)) return false;
        if (!piece.CanBeRemoved())
        {
            Message(MessageHud.MessageType.Center, "$msg_cantremovenow");
            return false;
        }
        var wear = piece.GetComponent<WearNTear>();
        if (wear) wear.Remove();
        else
        {
            var view = piece.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return false;
            view.ClaimOwnership();
            ZNetScene.instance.Destroy(piece.gameObject);
        }
        return true;
    }
    #endregion
}
