// Small working replacement for REPOLib 4 (assembly REPOLib): a registry of network prefabs by id, the
// valuables among them, and enemies registered from EnemyContent. Spawning instantiates in the scene.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using REPOLib.Objects;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib.Objects
{
    public sealed class PrefabRef
    {
        internal PrefabRef(string id, GameObject prefab)
        {
            Id = id;
            Prefab = prefab;
        }

        internal string Id { get; }

        public GameObject Prefab { get; }
    }
}

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        private EnemySetup _setup;

        private List<GameObject> _spawnObjects;

        internal EnemySetup Setup => _setup;

        internal List<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    public static class NetworkPrefabs
    {
        private static readonly Dictionary<string, PrefabRef> Registered = new Dictionary<string, PrefabRef>();

        internal static IEnumerable<PrefabRef> All => Registered.Values;

        // The id is the prefab's name; registering the same id again returns the first registration.
        public static PrefabRef RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab == null) return null;
            if (!Registered.TryGetValue(prefab.name, out PrefabRef prefabRef))
            {
                prefabRef = new PrefabRef(prefab.name, prefab);
                Registered[prefabRef.Id] = prefabRef;
            }
            return prefabRef;
        }

        public static PrefabRef GetNetworkPrefabRef(string prefabId)
        {
            return prefabId != null && Registered.TryGetValue(prefabId, out PrefabRef prefabRef) ? prefabRef : null;
        }

        public static GameObject SpawnNetworkPrefab(PrefabRef prefabRef, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            // This stub ignores group and data and always instantiates locally, unlike REPOLib,
            // which spawns through Photon in a multiplayer room.
            return prefabRef?.Prefab == null ? null : UnityEngine.Object.Instantiate(prefabRef.Prefab, position, rotation);
        }
    }

    public static class Valuables
    {
        public static IReadOnlyList<PrefabRef> AllValuables =>
            NetworkPrefabs.All.Where(p => p.Prefab != null && p.Prefab.GetComponent<ValuableObject>() != null).ToList();

        public static PrefabRef GetValuableByName(string name)
        {
            return AllValuables.FirstOrDefault(p => string.Equals(p.Prefab.name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static GameObject SpawnValuable(PrefabRef valuable, Vector3 position, Quaternion rotation)
        {
            return NetworkPrefabs.SpawnNetworkPrefab(valuable, position, rotation);
        }
    }

    public static class Enemies
    {
        private static readonly List<EnemySetup> Registered = new List<EnemySetup>();

        public static IReadOnlyList<EnemySetup> AllEnemies => Registered.Where(s => s != null).ToList();

        // The setup spawns the content's spawn objects, each registered as a network prefab.
        public static void RegisterEnemy(EnemyContent enemyContent)
        {
            EnemySetup setup = enemyContent.Setup;
            setup.spawnObjects = enemyContent.SpawnObjects.ToList();
            foreach (GameObject spawnObject in setup.spawnObjects)
                NetworkPrefabs.RegisterNetworkPrefab(spawnObject);
            if (!Registered.Contains(setup)) Registered.Add(setup);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static EnemySetup GetEnemyByName(string name)
        {
            return AllEnemies.FirstOrDefault(s => string.Equals(s.name, name, StringComparison.OrdinalIgnoreCase)
                || s.spawnObjects.Any(o => o != null && o.GetComponentInChildren<EnemyParent>(true) is EnemyParent parent
                    && string.Equals(parent.enemyName, name, StringComparison.OrdinalIgnoreCase)));
        }

        // Instantiates the setup's spawn objects there and lists their EnemyParents in the EnemyDirector.
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned)
        {
            List<EnemyParent> spawned = new List<EnemyParent>();
            EnemyDirector director = (EnemyDirector)UnityEngine.Object.FindObjectOfType(typeof(EnemyDirector));
            foreach (GameObject spawnObject in enemySetup.spawnObjects.Where(o => o != null))
            {
                EnemyParent parent = UnityEngine.Object.Instantiate(spawnObject, position, rotation).GetComponentInChildren<EnemyParent>(true);
                if (parent == null) continue;
                spawned.Add(parent);
                director?.enemiesSpawned.Add(parent);
            }
            return spawned;
        }
    }
}
