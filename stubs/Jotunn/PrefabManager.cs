// Stand-in for the modding library's PrefabManager: the game's prefabs by name, inactive clones, and
// the OnVanillaPrefabsAvailable event (raised by the host once the game's prefabs exist).
using System;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        static PrefabManager instance;
        static GameObject container;
        public static PrefabManager Instance => instance ?? (instance = new PrefabManager());
        public static event Action OnVanillaPrefabsAvailable;

        static PrefabManager()
        {
            EngineLoop.Resetting += () => { instance = null; container = null; OnVanillaPrefabsAvailable = null; };
        }

        /// <summary>Stand-in only: the game's prefabs are loaded; tells the subscribers.</summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            foreach (Action handler in OnVanillaPrefabsAvailable?.GetInvocationList() ?? new Delegate[0])
            {
                try { handler(); }
                catch (Exception error) { Logger.LogWarning("Exception thrown at event OnVanillaPrefabsAvailable: " + error); }
            }
        }

        public GameObject GetPrefab(string name)
        {
            var scene = ZNetScene.instance;
            return scene ? scene.GetPrefab(name) : null;
        }

        /// <summary>A copy of the source under an inactive holder, so none of its components wakes up.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (!baseObject) { Logger.LogError("Failed to clone " + name + ": the base prefab is null."); return null; }
            if (!container)
            {
                container = new GameObject("Prefabs");
                container.SetActive(false);
            }
            var prefab = UnityEngine.Object.Instantiate(baseObject, container.transform);
            prefab.name = name;
            return prefab;
        }
    }
}
