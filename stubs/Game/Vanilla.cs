// Stand-in for the game's own prefabs that the jobs use: building pieces, a boat, the player, the wood item and the
// hammer's piece table. Each is an inactive root object, so nothing on it wakes until it is instantiated.
using System.Collections.Generic;
using UnityEngine;

public static class VanillaPrefabs
{
    static GameObject holder;
    /// <summary>Builds the prefabs (new ones on every call; the world registers them in its scene).</summary>
    public static List<GameObject> Create()
    {
        holder = null;
        var material = new Material(Shader.Find("Sprites/Default")) { name = "wood" };
        var wood = Item("Wood", "$item_wood", material);
        var pieces = new List<GameObject>
        {
            WoodFloor(material, wood),
            Block("wood_wall", "$piece_woodwall", Piece.PieceCategory.BuildingWorkbench, new Vector3(2f, 2f, 0.2f), material, wood, 2),
            SignPiece(material, wood),
            Furnished<Container>("piece_chest_wood", "$piece_chestwood", new Vector3(1f, 0.6f, 0.6f), material, wood, c => c.m_name = "$piece_chestwood"),
            Furnished<Bed>("bed", "$piece_bed", new Vector3(1f, 0.5f, 2f), material, wood, null),
            Furnished<TeleportWorld>("portal_wood", "$piece_portal", new Vector3(2f, 3f, 0.4f), material, wood, null),
            Furnished<PrivateArea>("guard_stone", "$piece_guardstone", new Vector3(0.5f, 1.5f, 0.5f), material, wood, w => w.m_radius = 32f),
            Furnished<CraftingStation>("piece_workbench", "$piece_workbench", new Vector3(1.5f, 1f, 0.8f), material, wood, s => s.m_name = "$piece_workbench"),
            Raft(material, wood),
        };
        var hammer = Root("_HammerPieceTable", "Default");
        hammer.AddComponent<PieceTable>().m_pieces.AddRange(pieces);
        var all = new List<GameObject>(pieces) { wood, PlayerPrefab(), hammer };
        return all;
    }

    static GameObject Root(string name, string layer)
    {
        var root = new GameObject(name);
        if (!holder) { holder = new GameObject("_Prefabs"); holder.SetActive(false); }
        root.transform.SetParent(holder.transform, false);
        root.layer = LayerMask.NameToLayer(layer);
        return root;
    }

    static GameObject Child(GameObject parent, string name, Vector3 localPosition, bool rect = false)
    {
        var child = (rect ? new GameObject(name, typeof(RectTransform)) : new GameObject(name));
        child.layer = parent.layer;
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        return child;
    }

    /// <summary>A box drawn and solid: mesh, renderer and collider of that size, centred on the object.</summary>
    static void Box(GameObject go, Vector3 size, Material material)
    {
        go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(go.transform.root.name + "_" + go.name, size);
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        go.AddComponent<BoxCollider>().size = size;
    }

    static Mesh BoxMesh(string name, Vector3 size)
    {
        var half = size * 0.5f;
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        foreach (var normal in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
        {
            var u = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.up;
            var v = Vector3.Cross(normal, u);
            var centre = Vector3.Scale(normal, half);
            int first = vertices.Count;
            foreach (var (a, b) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
                vertices.Add(centre + Vector3.Scale(u * a + v * b, half));
            // Two triangles per face, wound so that their front faces point out of the box.
            bool outward = Vector3.Dot(Vector3.Cross(vertices[first + 1] - vertices[first], vertices[first + 2] - vertices[first]), normal) > 0f;
            triangles.AddRange(outward ? new[] { first, first + 1, first + 2, first, first + 2, first + 3 }
                : new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
        }
        var mesh = new Mesh { name = name };
        mesh.vertices = vertices.ToArray();
        mesh.triangles = triangles.ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>A building piece: network view, piece (costing wood), wear and tear, in that order.</summary>
    static GameObject PieceRoot(string name, string displayName, Piece.PieceCategory category, GameObject wood, int cost)
    {
        var root = Root(name, "piece");
        root.AddComponent<ZNetView>();
        var piece = root.AddComponent<Piece>();
        piece.m_name = displayName;
        piece.m_category = category;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = cost, m_recover = true } };
        root.AddComponent<WearNTear>();
        return root;
    }

    /// <summary>A box-shaped piece standing on its pivot (the box goes from y = 0 up).</summary>
    static GameObject Block(string name, string displayName, Piece.PieceCategory category, Vector3 size, Material material, GameObject wood, int cost)
    {
        var root = PieceRoot(name, displayName, category, wood, cost);
        Box(Child(root, "new", new Vector3(0f, size.y * 0.5f, 0f)), size, material);
        return root;
    }

    static GameObject Furnished<T>(string name, string displayName, Vector3 size, Material material, GameObject wood, System.Action<T> setup) where T : Component
    {
        var root = Block(name, displayName, Piece.PieceCategory.Furniture, size, material, wood, 4);
        var part = root.AddComponent<T>();
        setup?.Invoke(part);
        return root;
    }

    /// <summary>A 2 x 2 m floor, 0.2 m thick, with snap points at its top corners.</summary>
    static GameObject WoodFloor(Material material, GameObject wood)
    {
        var root = Block("wood_floor", "$piece_woodfloor", Piece.PieceCategory.BuildingWorkbench, new Vector3(2f, 0.2f, 2f), material, wood, 2);
        foreach (var (x, z) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
            Child(root, "_snappoint", new Vector3(x, 0.2f, z)).tag = "snappoint";
        return root;
    }

    /// <summary>A sign: a board 1.2 x 0.6 m standing on its pivot, its text label on the front (+z) face.</summary>
    static GameObject SignPiece(Material material, GameObject wood)
    {
        var root = PieceRoot("sign", "$piece_sign", Piece.PieceCategory.Furniture, wood, 1);
        Box(Child(root, "board", new Vector3(0f, 0.3f, 0f)), new Vector3(1.2f, 0.6f, 0.06f), material);
        var label = Child(root, "Text", new Vector3(0f, 0.3f, 0.04f), true);
        label.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        ((RectTransform)label.transform).sizeDelta = new Vector2(1.1f, 0.5f);
        var text = label.AddComponent<TMPro.TextMeshPro>();
        text.fontSize = 1f;
        root.AddComponent<Sign>().m_textWidget = text;
        return root;
    }

    /// <summary>A small boat: a piece with a free (non-kinematic) body.</summary>
    static GameObject Raft(Material material, GameObject wood)
    {
        var root = Root("Raft", "vehicle");
        root.AddComponent<ZNetView>();
        var piece = root.AddComponent<Piece>();
        piece.m_name = "$ship_raft";
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 10 } };
        root.AddComponent<Rigidbody>();
        root.AddComponent<Ship>();
        Box(Child(root, "hull", new Vector3(0f, 0.2f, 0f)), new Vector3(2f, 0.4f, 3f), material);
        return root;
    }

    static GameObject Item(string name, string displayName, Material material)
    {
        var root = Root(name, "item");
        root.AddComponent<ZNetView>();
        root.AddComponent<Rigidbody>();
        root.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = displayName;
        Box(Child(root, "log", new Vector3(0f, 0.1f, 0f)), new Vector3(0.6f, 0.2f, 0.2f), material);
        return root;
    }

    /// <summary>The player: network view, body, a 1.8 m capsule standing on its pivot, on the character layer.</summary>
    static GameObject PlayerPrefab()
    {
        var root = Root("Player", "character");
        root.AddComponent<ZNetView>();
        root.AddComponent<Rigidbody>().useGravity = false;
        var capsule = root.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.height = 1.8f;
        capsule.radius = 0.4f;
        capsule.direction = 1;
        root.AddComponent<Player>();
        return root;
    }
}
