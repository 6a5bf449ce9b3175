// Stand-in for the game's start-up (no single counterpart in the game): boots a fresh world with the network, the
// scene and its prefabs, the HUD, a camera, flat ground and the local player holding the hammer.
using System;
using UnityEngine;

public static class GameWorld
{
    /// <summary>The flat ground: a large box on the terrain layer whose top is at y = 0.</summary>
    public static GameObject Ground { get; private set; }

    static GameWorld() { EngineLoop.Resetting += () => Ground = null; }

    /// <summary>
    /// Boots a world into a fresh engine (after EngineLoop.Reset) and spawns the local player at the origin.
    /// playerID 0 picks a new random id.
    /// </summary>
    public static Player Start(long playerID = 0L)
    {
        new GameObject("_ZNet").AddComponent<ZNet>();
        var scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        foreach (var prefab in VanillaPrefabs.Create()) scene.Register(prefab);
        var hud = new GameObject("_GameHud");
        hud.AddComponent<MessageHud>();
        hud.AddComponent<Minimap>();
        Localization.Setup();
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        Ground = new GameObject("_Ground") { layer = LayerMask.NameToLayer("terrain") };
        Ground.transform.position = new Vector3(0f, -5f, 0f);
        Ground.AddComponent<BoxCollider>().size = new Vector3(4000f, 10f, 4000f);
        return SpawnPlayer(scene, playerID != 0L ? playerID : 1L + (Guid.NewGuid().GetHashCode() & 0x7fffffff));
    }

    static Player SpawnPlayer(ZNetScene scene, long playerID)
    {
        var go = Spawn("Player", Vector3.zero);
        var player = go.GetComponent<Player>();
        go.GetComponent<ZNetView>().GetZDO().Set("playerID", playerID);
        Player.m_localPlayer = player;
        var hammer = scene.GetPrefab("_HammerPieceTable");
        player.m_buildPieces = hammer ? hammer.GetComponent<PieceTable>() : null;
        return player;
    }

    /// <summary>Creates an object of a registered prefab in the world (a new ZDO owned here), e.g. an item dropped on a lift.</summary>
    public static GameObject Spawn(string prefabName, Vector3 position, float yaw = 0f)
    {
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (!prefab) return null;
        return UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, yaw, 0f));
    }

    /// <summary>
    /// Unloads every object but the local player, then creates the objects of the saved ZDOs within the radius of the
    /// player again, as leaving and coming back would. A rider steps off first, as the player's own area never unloads.
    /// </summary>
    public static void ReloadArea(float radius = 100f)
    {
        var player = Player.m_localPlayer;
        var scene = ZNetScene.instance;
        if (!scene) return;
        ZDO keep = null;
        if (player)
        {
            if (player.transform.parent) player.transform.SetParent(null, true);
            keep = player.GetComponent<ZNetView>().GetZDO();
        }
        if (keep != null) scene.UnloadArea(keep);
        else scene.UnloadArea();
        scene.LoadArea(player ? player.transform.position : Vector3.zero, radius);
    }
}
