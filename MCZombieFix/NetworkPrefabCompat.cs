/*
 * Keeps the Rotten Flesh prefabs from the MCZombie asset bundle available for network spawning and
 * adapts spawn calls by string ID to REPOLib's NetworkPrefabs API.
 * CacheAndRegisterFromMCZombieBundle and RegisterLegacy put prefabs into a shared name cache and
 * try to register each one with REPOLib. SpawnLegacy resolves an ID to a prefab reference, falling
 * back to the cache through Find, and then calls SpawnNetworkPrefab. The cache must be filled
 * before that fallback can help.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MCZombieFix;

internal static class NetworkPrefabCompat
{
    /// <summary>
    /// Keys ignore case; a prefab can sit under both its own name and that name without "(Clone)".
    /// </summary>
    private static readonly Dictionary<string, GameObject> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Finds the bundle's parameterless generic LoadAllAssets method by reflection and closes it
    /// over GameObject. Only objects whose name contains "Rotten Flesh" are cached and registered;
    /// a warning is logged when none are found.
    /// </summary>
    internal static void CacheAndRegisterFromMCZombieBundle(object bundle)
    {
        if (bundle == null) return;

        MethodInfo? loadAll = bundle.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .FirstOrDefault(m => m.Name == "LoadAllAssets" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
        if (loadAll == null) return;

        Array? assets = loadAll.MakeGenericMethod(typeof(GameObject)).Invoke(bundle, null) as Array;
        if (assets == null) return;

        int count = 0;
        foreach (GameObject prefab in assets)
        {
            if (prefab == null || string.IsNullOrEmpty(prefab.name)) continue;
            if (prefab.name.IndexOf("Rotten Flesh", StringComparison.OrdinalIgnoreCase) < 0) continue;
            CachePrefab(prefab);
            TryRegisterModern(prefab);
            count++;
        }

        if (count > 0) Plugin.Log.LogInfo("Rotten Flesh network prefab(s) cached: " + count);
        else Plugin.Log.LogWarning("No Rotten Flesh GameObject found in MCZombie asset bundle.");
    }

    /// <summary>
    /// An exact, case-insensitive key lookup comes first, then a linear scan comparing normalized
    /// names, so "rotten_flesh" finds the key "Rotten Flesh" because both become "rottenflesh".
    /// </summary>
    internal static GameObject? Find(string prefabId)
    {
        if (string.IsNullOrEmpty(prefabId)) return null;
        if (Cache.TryGetValue(prefabId, out GameObject? exact) && exact != null) return exact;
        string normalized = Normalize(prefabId);
        foreach (KeyValuePair<string, GameObject> kvp in Cache)
            if (kvp.Value != null && Normalize(kvp.Key) == normalized) return kvp.Value;
        return null;
    }

    /// <summary>
    /// Any thrown error, including a missing REPOLib type or spawn overload, is logged and returns
    /// null. The spawn overload is matched by a first parameter whose type name contains
    /// "PrefabRef". The overload lookup comes before the reference check, so a missing method is
    /// reported even when the ID also fails to resolve.
    /// </summary>
    internal static GameObject? SpawnLegacy(string prefabId, Vector3 position, Quaternion rotation, byte group, object?[] data)
    {
        try
        {
            Assembly? repo = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, "REPOLib", StringComparison.OrdinalIgnoreCase));
            Type? modules = repo?.GetType("REPOLib.Modules.NetworkPrefabs", false);
            if (modules == null) throw new MissingMemberException("REPOLib.Modules.NetworkPrefabs not found.");

            MethodInfo? getRef = modules.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m =>
            {
                ParameterInfo[] p = m.GetParameters();
                return m.Name == "GetNetworkPrefabRef" && p.Length == 1 && p[0].ParameterType == typeof(string);
            });
            object? prefabRef = null;
            if (getRef != null)
            {
                try { prefabRef = getRef.Invoke(null, new object[] { prefabId }); }
                catch { prefabRef = null; }
            }
            // If the ID does not resolve, the cached prefab is registered and looked up again by the
            // name it is registered under, so an ID missed the first time can still spawn.
            if (prefabRef == null)
            {
                GameObject? cached = Find(prefabId);
                if (cached != null)
                {
                    TryRegisterModern(cached);
                    if (getRef != null)
                    {
                        try { prefabRef = getRef.Invoke(null, new object[] { cached.name }); }
                        catch { prefabRef = null; }
                    }
                }
            }

            MethodInfo? spawn = modules.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m =>
            {
                if (m.Name != "SpawnNetworkPrefab") return false;
                ParameterInfo[] p = m.GetParameters();
                return p.Length == 5 && p[0].ParameterType.Name.IndexOf("PrefabRef", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    p[1].ParameterType == typeof(Vector3) && p[2].ParameterType == typeof(Quaternion) && p[3].ParameterType == typeof(byte) && p[4].ParameterType == typeof(object[]);
            });
            if (spawn == null) throw new MissingMethodException("Modern SpawnNetworkPrefab(PrefabRef, Vector3, Quaternion, byte, object[]) not found.");
            if (prefabRef == null)
            {
                Plugin.Log.LogWarning("PaintedUtils: network prefab ID not resolvable: " + prefabId);
                return null;
            }

            // Returns null when the spawn result is not a GameObject.
            object? result = spawn.Invoke(null, new object?[] { prefabRef, position, rotation, group, data });
            Plugin.Log.LogInfo("PaintedUtils: legacy SpawnNetworkPrefab adapted for '" + prefabId + "'.");
            return result as GameObject;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("PaintedUtils SpawnNetworkPrefab compatibility failed: " + ex);
            return null;
        }
    }

    /// <summary>
    /// "Rotten Flesh(Clone)" is stored under that name and also under "Rotten Flesh"; a later
    /// prefab with the same key replaces the earlier one.
    /// </summary>
    private static void CachePrefab(GameObject prefab)
    {
        Cache[prefab.name] = prefab;
        if (prefab.name.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
        {
            string trimmed = prefab.name.Substring(0, prefab.name.Length - "(Clone)".Length).Trim();
            if (trimmed.Length > 0) Cache[trimmed] = prefab;
        }
    }

    internal static void RegisterLegacy(GameObject prefab) { if (prefab != null) { CachePrefab(prefab); TryRegisterModern(prefab); } }

    /// <summary>
    /// Registers only when REPOLib offers RegisterNetworkPrefab(GameObject); otherwise the prefab
    /// stays cached only. Errors are logged as warnings and not rethrown.
    /// </summary>
    private static void TryRegisterModern(GameObject prefab)
    {
        try
        {
            Assembly? repo = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, "REPOLib", StringComparison.OrdinalIgnoreCase));
            Type? modules = repo?.GetType("REPOLib.Modules.NetworkPrefabs", false);
            if (modules == null) return;
            MethodInfo? direct = modules.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m =>
            {
                ParameterInfo[] p = m.GetParameters();
                return m.Name == "RegisterNetworkPrefab" && p.Length == 1 && p[0].ParameterType == typeof(GameObject);
            });
            if (direct != null)
            {
                direct.Invoke(null, new object[] { prefab });
                Plugin.Log.LogInfo("Rotten Flesh registered through modern NetworkPrefabs runtime API.");
            }
            else
            {
                Plugin.Log.LogInfo("Rotten Flesh cached for compatibility; no direct GameObject registration overload found.");
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Rotten Flesh network registration warning: " + ex.Message); }
    }

    /// <summary>
    /// The "(Clone)" suffix is removed before filtering, so " Rotten Flesh(Clone) " becomes
    /// "rottenflesh".
    /// </summary>
    private static string Normalize(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        string normalized = value.Trim();
        // After trimming, only letters and digits are kept, in lower case.
        if (normalized.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase)) normalized = normalized.Substring(0, normalized.Length - "(Clone)".Length).Trim();
        return new string(normalized.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }
}
