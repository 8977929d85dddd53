using UnityEngine;

namespace SelteVik.MCZombieCompat.Shims
{
    /// <summary>
    /// Shims for REPOPaintedLib.PaintedUtils and PaintedValuables.PaintedUtils methods.
    /// These forward to REPOLib equivalents.
    /// </summary>
    public static class PaintedUtilsShims
    {
        /// <summary>
        /// Legacy: PaintedUtils.SpawnNetworkPrefabById(prefabId, position, rotation, group, data)
        /// Modern: REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(prefabRef, position, rotation, group, data)
        ///
        /// The legacy used a string prefab ID. Modern uses PrefabRef objects,
        /// so NetworkPrefabs.GetNetworkPrefabRef(prefabId) is used to look it up by path.
        /// </summary>
        public static GameObject SpawnNetworkPrefabById(
            string prefabId, Vector3 position, Quaternion rotation,
            byte group, object[] data)
        {
            // Null or empty ids return null without logging, unlike an unknown id, which logs a
            // warning.
            if (string.IsNullOrEmpty(prefabId)) return null;
            var prefabRef = REPOLib.Modules.NetworkPrefabs
                .GetNetworkPrefabRef(prefabId);
            // Lookup order is the bare id first, then "Items/", then "Valuables/"; the first match
            // wins, so a bare-id registration shadows a prefixed one with the same suffix.
            if (prefabRef == null)
            {
                // Try with common prefixed path variant
                prefabRef = REPOLib.Modules.NetworkPrefabs
                    .GetNetworkPrefabRef("Items/" + prefabId);
            }
            if (prefabRef == null)
            {
                // Try valuables path
                prefabRef = REPOLib.Modules.NetworkPrefabs
                    .GetNetworkPrefabRef("Valuables/" + prefabId);
            }
            if (prefabRef == null)
            {
                // Callers get null rather than an exception and must check the result before using
                // it.
                Debug.LogWarning("[MCZombieLegacyCompat] Network prefab not registered: " + prefabId);
                return null;
            }
            return REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(
                prefabRef, position, rotation, group, data);
        }

        /// <summary>
        /// Legacy: PaintedValuables.PaintedUtils.SpawnValuableObject(valuable, position, rotation)
        /// Legacy parameter: the ValuableObject to spawn.
        /// Modern: REPOLib.Modules.Valuables.SpawnValuable(PrefabRef, position, rotation)
        /// The valuable's prefab ref must be acquired from NetworkPrefabs.GetNetworkPrefabRef.
        /// </summary>
        public static GameObject SpawnValuableObject(
            ValuableObject valuable, Vector3 position, Quaternion rotation)
        {
            if (valuable == null) return null;
            // The prefab is found by the GameObject name, so a scene instance whose name differs
            // from its registered prefab path will not resolve.
            string valuableName = valuable.gameObject.name;
            // Valuables try the "Valuables/" path before the bare name, the reverse of the order
            // used for generic prefabs above.
            var prefabRef = REPOLib.Modules.NetworkPrefabs
                .GetNetworkPrefabRef("Valuables/" + valuableName);
            if (prefabRef == null)
                prefabRef = REPOLib.Modules.NetworkPrefabs
                    .GetNetworkPrefabRef(valuableName);
            if (prefabRef == null)
            {
                Debug.LogWarning("[MCZombieLegacyCompat] Valuable not registered as network prefab: "
                    + valuableName);
                return null;
            }
            // The group and data arguments of the generic spawn are not available here; only
            // position and rotation are passed.
            return REPOLib.Modules.Valuables.SpawnValuable(prefabRef, position, rotation);
        }

        /// <summary>
        /// Legacy: Any mod's call to NetworkPrefabs.RegisterNetworkPrefab(obj)
        /// Modern: NetworkPrefabs.RegisterNetworkPrefab(GameObject prefab) returns the PrefabRef.
        /// This shim keeps the legacy void signature and drops the result.
        /// </summary>
        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            // Forwarded as is, so null handling and duplicate registration follow REPOLib's
            // behaviour.
            REPOLib.Modules.NetworkPrefabs.RegisterNetworkPrefab(prefab);
        }
    }
}
