/*
 * Makes sure each level whose name matches the Minecraft level names ends up with at least one
 * live MCZombie enemy, doing so by swapping out an existing enemy of the same difficulty tier.
 * Loop polls every two seconds and keeps per-level state in static fields. It waits 10 seconds
 * after a level appears, then either accepts a zombie that is already active or calls
 * BeginReplacement, which spawns a zombie through REPOLib and marks the chosen enemy as pending.
 * Once a later tick counts a zombie, the pending enemy is removed from the EnemyDirector list and
 * destroyed. Game, Photon and REPOLib members are all reached by reflection through the helpers at
 * the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MCZombieFix;

internal static class MinecraftSpawnGuarantee
{
    /// <summary>
    /// Level name the per-level state below belongs to; empty means no Minecraft level is being
    /// tracked.
    /// </summary>
    private static string _trackedLevel = string.Empty;
    /// <summary>
    /// Real time at which the tracked level was first seen; -1 means no level, and the wait check
    /// treats that as not ready.
    /// </summary>
    private static float _levelSeenAt = -1f;
    /// <summary>
    /// Set once a zombie is confirmed or the attempts run out, so nothing more happens until the
    /// level changes or is left.
    /// </summary>
    private static bool _doneForLevel;
    /// <summary>
    /// EnemyParent picked for replacement, which stays alive until a spawned zombie is actually
    /// counted, so a spawn that never shows up leaves the original enemy in place.
    /// </summary>
    private static object? _pendingVictim;
    private static float _pendingAt;
    /// <summary>
    /// int.MinValue marks "not found yet"; ResetLevelState does not clear this, so once read, the
    /// value is reused across levels.
    /// </summary>
    private static int _cachedZombieDifficulty = int.MinValue;

    private const int MaxReplacementAttempts = 5;
    /// <summary>
    /// Counts ticks that reach BeginReplacement on this level, including ticks where it returns
    /// early without spawning.
    /// </summary>
    private static int _replacementAttempts;

    /// <summary>
    /// Waits before the first check, and a try/catch wraps each tick, so one failing tick is logged
    /// and the coroutine keeps running.
    /// </summary>
    internal static IEnumerator Loop()
    {
        while (true)
        {
            yield return new WaitForSeconds(2f);

            try
            {
                // A missing or disabled option skips the tick but keeps the level state as it is.
                if (Plugin.GuaranteeMinecraftZombie == null || !Plugin.GuaranteeMinecraftZombie.Value)
                    continue;

                string? levelName = GetCurrentLevelName();
                // Leaving a Minecraft level clears all state, so coming back to the same level
                // starts the 10-second wait again.
                if (!IsMinecraftLevelName(levelName))
                {
                    ResetLevelState();
                    continue;
                }

                // Clients in a room, and runs where no zombie setup was captured, skip without
                // resetting, so the host alone does the replacement.
                if (!IsHostOrSingleplayer() || EnemyRegistration.LastMCZombieSetup == null)
                    continue;

                // The first tick on a new level name only records it; a switch between two
                // Minecraft levels with different names resets here as well.
                if (!string.Equals(_trackedLevel, levelName, StringComparison.OrdinalIgnoreCase))
                {
                    _trackedLevel = levelName!;
                    _levelSeenAt = Time.realtimeSinceStartup;
                    _doneForLevel = false;
                    _pendingVictim = null;
                    _pendingAt = 0f;
                    _replacementAttempts = 0;
                    Plugin.Log.LogInfo("Minecraft level detected: '" + levelName + "'. Waiting for normal enemy spawn selection.");
                    continue;
                }

                // realtimeSinceStartup is not scaled by Time.timeScale, so this wait is 10 seconds
                // of wall time, which gives the game's own spawn selection time to run before
                // anything is counted.
                if (_doneForLevel || _levelSeenAt < 0f || Time.realtimeSinceStartup - _levelSeenAt < 10f)
                    continue;

                int zombieCount = CountActiveMCZombies();
                // A live zombie ends the work for this level; when a victim is pending, this count
                // is what confirms the spawn, and only then is the victim taken out.
                if (zombieCount > 0)
                {
                    if (_pendingVictim != null)
                    {
                        string victimName = GetEnemyName(_pendingVictim);
                        // Removing the enemy from the director's list before destroying it keeps
                        // that list from holding an entry for a destroyed object.
                        RemoveEnemyFromDirector(_pendingVictim);
                        DestroyEnemyNetworkSafe(_pendingVictim);
                        Plugin.Log.LogInfo($"MCZombie LIVE QUOTA REPLACE complete | replaced='{victimName}' | zombieCount={zombieCount} | level='{levelName}'");
                    }
                    else
                    {
                        Plugin.Log.LogInfo($"MCZombie LIVE QUOTA OK | zombie already active naturally | count={zombieCount} | level='{levelName}'");
                    }

                    _pendingVictim = null;
                    _doneForLevel = true;
                    continue;
                }

                if (_pendingVictim != null)
                {
                    // The spawn reported success but no zombie has been counted after 6 seconds;
                    // the victim is kept alive and the next tick starts a fresh attempt.
                    if (Time.realtimeSinceStartup - _pendingAt > 6f)
                    {
                        Plugin.Log.LogWarning("MCZombie LIVE QUOTA: spawned zombie was not confirmed after 6s; original enemy kept.");
                        _pendingVictim = null;
                        _pendingAt = 0f;
                    }
                    continue;
                }

                // Incremented before the check, so attempts 1 to 5 call BeginReplacement and the
                // sixth tick that gets here gives up for the level.
                _replacementAttempts++;
                if (_replacementAttempts > MaxReplacementAttempts)
                {
                    _doneForLevel = true;
                    Plugin.Log.LogWarning($"MCZombie LIVE QUOTA: no replacement after {MaxReplacementAttempts} attempts; giving up for '{levelName}'.");
                    continue;
                }

                // levelName cannot be null here, because IsMinecraftLevelName returned false for
                // null or empty names.
                BeginReplacement(levelName!);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("MCZombie Minecraft quota replacement failed: " + Unwrap(ex));
            }
        }
    }

    /// <summary>
    /// Picks an active, non-zombie enemy whose difficulty equals the zombie's, so the swap keeps
    /// the count per tier the same, and takes the one farthest from the player. For example, with
    /// candidates at 5 and 12 units, the one at 12 is chosen. With no player transform every
    /// distance is 0, and the first candidate wins because later ties do not replace it. The victim
    /// is recorded as pending only when the spawn reports success.
    /// </summary>
    private static void BeginReplacement(string level)
    {
        if (EnemyRegistration.LastMCZombieSetup == null)
            return;

        if (!TryGetZombieDifficulty(out int zombieDifficulty))
        {
            Plugin.Log.LogWarning("MCZombie LIVE QUOTA: zombie difficulty unavailable; waiting.");
            return;
        }

        Type? enemyParentType = FindLoadedType("EnemyParent");
        if (enemyParentType == null)
            return;

        UnityEngine.Object[] enemyParents = UnityEngine.Object.FindObjectsOfType(enemyParentType);
        if (enemyParents == null || enemyParents.Length == 0)
            return;

        Transform? playerTransform = FindAnyPlayerTransform();
        object? victim = null;
        float victimDistance = -1f;

        foreach (UnityEngine.Object parentObj in enemyParents)
        {
            Component? parent = parentObj as Component;
            if (parent == null || parent.gameObject == null || !parent.gameObject.activeInHierarchy)
                continue;
            string victimName = GetEnemyName(parentObj);
            if (IsZombieName(victimName) || IsZombieName(parent.name) || IsZombieName(parent.gameObject.name))
                continue;
            // Enemies whose difficulty member cannot be read or converted are never chosen.
            if (!TryReadInt(parentObj, "difficulty", out int difficulty) || difficulty != zombieDifficulty)
                continue;

            float dist = playerTransform != null ? Vector3.Distance(playerTransform.position, parent.transform.position) : 0f;
            if (victim == null || dist > victimDistance)
            {
                victim = parentObj;
                victimDistance = dist;
            }
        }

        if (victim == null)
        {
            Plugin.Log.LogWarning($"MCZombie LIVE QUOTA: no active enemy of zombie tier {zombieDifficulty} available to replace without changing the tier quota.");
            return;
        }

        Component victimParent = (Component)victim;
        // The zombie appears at the level point nearest the victim, facing the way the victim
        // faces.
        Vector3 spawnPos = SnapToLevelPoint(victimParent.transform.position);
        Quaternion spawnRot = victimParent.transform.rotation;
        string replacedName = GetEnemyName(victim);
        if (!SpawnMCZombie(spawnPos, spawnRot))
        {
            Plugin.Log.LogWarning("MCZombie LIVE QUOTA: modern zombie spawn failed; original enemy kept.");
            return;
        }

        _pendingVictim = victim;
        _pendingAt = Time.realtimeSinceStartup;
        Plugin.Log.LogInfo($"MCZombie LIVE QUOTA REPLACE pending | replace='{replacedName}' | tier={zombieDifficulty} | spawnAt={Vec(spawnPos)} | level='{level}'");
    }

    /// <summary>
    /// Finds REPOLib's Enemies.SpawnEnemy overload that takes (setup, Vector3, Quaternion, bool)
    /// and calls it with false as the last argument. A sequence result counts as success when it
    /// holds any non-null element, so an empty list returns false; any other result succeeds when
    /// it is non-null. Exceptions are logged and return false.
    /// </summary>
    private static bool SpawnMCZombie(Vector3 position, Quaternion rotation)
    {
        try
        {
            object? setup = EnemyRegistration.LastMCZombieSetup;
            if (setup == null) return false;
            Assembly? repoLib = FindAssembly("REPOLib");
            Type? enemiesType = repoLib?.GetType("REPOLib.Modules.Enemies", false);
            if (enemiesType == null) return false;

            MethodInfo? spawnMethod = enemiesType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m =>
                {
                    if (m.Name != "SpawnEnemy")
                        return false;
                    var ps = m.GetParameters();
                    // The first parameter is tested with IsInstanceOfType against the stored
                    // setup, so any overload whose parameter type accepts that object's runtime
                    // type matches.
                    return ps.Length == 4
                        && ps[0].ParameterType.IsInstanceOfType(setup)
                        && ps[1].ParameterType == typeof(Vector3)
                        && ps[2].ParameterType == typeof(Quaternion)
                        && ps[3].ParameterType == typeof(bool);
                });
            if (spawnMethod == null)
            {
                Plugin.Log.LogWarning("REPOLib Enemies.SpawnEnemy(EnemySetup, Vector3, Quaternion, bool) not found.");
                return false;
            }

            var result = spawnMethod.Invoke(null, new object[] { setup, position, rotation, false });
            if (result is IEnumerable enumerable)
            {
                foreach (var item in enumerable)
                {
                    if (item != null)
                        return true;
                }

                return false;
            }

            return result != null;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("MCZombie modern spawn failed: " + Unwrap(ex));
            return false;
        }
    }

    /// <summary>
    /// Resources.FindObjectsOfTypeAll also returns loaded prefabs and inactive objects, so the
    /// zombie prefab can be found before any zombie has spawned. The difficulty comes from the
    /// first EnemyParent under a GameObject whose name contains "Enemy - MCZombie". Only a success
    /// is cached; a failure is retried on the next call.
    /// </summary>
    private static bool TryGetZombieDifficulty(out int difficulty)
    {
        difficulty = -1;
        if (_cachedZombieDifficulty != int.MinValue)
        {
            difficulty = _cachedZombieDifficulty;
            return true;
        }

        Type? enemyParentType = FindLoadedType("EnemyParent");
        if (enemyParentType == null)
            return false;

        GameObject[]? all = Resources.FindObjectsOfTypeAll<GameObject>();
        if (all == null) return false;

        foreach (GameObject go in all)
        {
            if (go == null || string.IsNullOrEmpty(go.name) || go.name.IndexOf("Enemy - MCZombie", StringComparison.OrdinalIgnoreCase) < 0)
                continue;

            // The true argument includes inactive children, which prefab contents usually are.
            Component[]? parents = go.GetComponentsInChildren(enemyParentType, true);
            if (parents == null) continue;
            foreach (Component parent in parents)
            {
                if (parent == null) continue;
                if (TryReadInt(parent, "difficulty", out difficulty))
                {
                    _cachedZombieDifficulty = difficulty;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Each active EnemyParent is counted once, even when its enemy name, component name and
    /// GameObject name all match.
    /// </summary>
    private static int CountActiveMCZombies()
    {
        Type? enemyParentType = FindLoadedType("EnemyParent");
        if (enemyParentType == null) return 0;

        UnityEngine.Object[] parents = UnityEngine.Object.FindObjectsOfType(enemyParentType);
        if (parents == null) return 0;

        int count = 0;
        foreach (UnityEngine.Object parentObj in parents)
        {
            Component? parent = parentObj as Component;
            if (parent == null || parent.gameObject == null || !parent.gameObject.activeInHierarchy)
                continue;
            if (IsZombieName(GetEnemyName(parentObj)) || IsZombieName(parent.name) || IsZombieName(parent.gameObject.name))
                count++;
        }

        return count;
    }

    /// <summary>
    /// Case-insensitive substring test, so names such as "Enemy - MCZombie(Clone)" or "mc zombie"
    /// both match.
    /// </summary>
    private static bool IsZombieName(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return false;
        return value.IndexOf("MCZombie", StringComparison.OrdinalIgnoreCase) >= 0
            || value.IndexOf("MC Zombie", StringComparison.OrdinalIgnoreCase) >= 0
            || value.IndexOf("Enemy - MCZombie", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Prefers a non-empty enemyName member; otherwise it uses the component's name, and it returns
    /// "&lt;unknown&gt;" for objects that are not components.
    /// </summary>
    private static string GetEnemyName(object enemyParent)
    {
        if (GetMemberValue(enemyParent, "enemyName") is string name && !string.IsNullOrEmpty(name))
            return name;

        var component = enemyParent as Component;
        return component != null ? component.name ?? component.gameObject?.name ?? "<unknown>" : "<unknown>";
    }

    /// <summary>
    /// Looks up the EnemyDirector in the scene and removes the parent from its enemiesSpawned list
    /// only when that member is an IList that contains it. A failure is logged as a warning and
    /// does not stop the destroy that follows.
    /// </summary>
    private static void RemoveEnemyFromDirector(object parent)
    {
        if (parent == null) return;
        try
        {
            Type? directorType = FindLoadedType("EnemyDirector");
            if (directorType == null) return;
            UnityEngine.Object? director = UnityEngine.Object.FindObjectOfType(directorType);
            if (director == null) return;

            object? listObj = GetMemberValue(director, "enemiesSpawned");
            if (listObj is IList list && list.Contains(parent))
                list.Remove(parent);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not remove replaced enemy from EnemyDirector list: " + Unwrap(ex).Message);
        }
    }

    /// <summary>
    /// Prefers PhotonNetwork.Destroy(GameObject) so the removal goes through the network. It falls
    /// back to Object.Destroy, which only acts locally, when Photon is not loaded, the overload is
    /// missing, or the call throws.
    /// </summary>
    private static void DestroyEnemyNetworkSafe(object parent)
    {
        Component? component = parent as Component;
        if (component == null || component.gameObject == null) return;

        GameObject go = component.gameObject;
        try
        {
            Assembly? photonAssembly = FindAssembly("PhotonUnityNetworking");
            Type? photon = photonAssembly?.GetType("Photon.Pun.PhotonNetwork", false);
            MethodInfo? destroyMethod = photon?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m =>
                {
                    var ps = m.GetParameters();
                    return m.Name == "Destroy" && ps.Length == 1 && ps[0].ParameterType == typeof(GameObject);
                });
            if (destroyMethod != null)
            {
                destroyMethod.Invoke(null, new object[] { go });
                return;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Photon destroy failed; using Unity Destroy: " + Unwrap(ex).Message);
        }

        UnityEngine.Object.Destroy(go);
    }

    /// <summary>
    /// Returns true when Photon is not loaded, InRoom is missing or false, or any reflection step
    /// throws. Inside a room it returns true only when IsMasterClient exists and is true.
    /// </summary>
    private static bool IsHostOrSingleplayer()
    {
        try
        {
            Assembly? photonAssembly = FindAssembly("PhotonUnityNetworking");
            Type? photon = photonAssembly?.GetType("Photon.Pun.PhotonNetwork", false);
            if (photon == null) return true;
            PropertyInfo? inRoom = photon.GetProperty("InRoom", BindingFlags.Public | BindingFlags.Static);
            if (inRoom == null || !Convert.ToBoolean(inRoom.GetValue(null, null))) return true;
            PropertyInfo? master = photon.GetProperty("IsMasterClient", BindingFlags.Public | BindingFlags.Static);
            return master != null && Convert.ToBoolean(master.GetValue(null, null));
        }
        catch { return true; }
    }

    /// <summary>
    /// Reads RunManager's static instance and its current level, trying both casings of each
    /// member. The name comes from the Unity object name, or else from the first non-empty
    /// name-like string member. Any failure returns an empty string, which IsMinecraftLevelName
    /// treats as not a Minecraft level.
    /// </summary>
    private static string? GetCurrentLevelName()
    {
        try
        {
            Type? runManager = FindLoadedType("RunManager");
            if (runManager != null)
            {
                object? inst = GetStaticMemberValue(runManager, "instance") ?? GetStaticMemberValue(runManager, "Instance");
                if (inst != null)
                {
                    object? level = GetMemberValue(inst, "levelCurrent") ?? GetMemberValue(inst, "LevelCurrent");
                    if (level != null)
                    {
                        UnityEngine.Object? obj = level as UnityEngine.Object;
                        if (obj != null && !string.IsNullOrEmpty(obj.name)) return obj.name;
                        foreach (string m in new[] { "name", "Name", "levelName", "LevelName" })
                        {
                            if (GetMemberValue(level, m) is string s && !string.IsNullOrEmpty(s)) return s;
                        }
                    }
                }
            }
        }
        catch { }
        return string.Empty;
    }

    /// <summary>
    /// Case-insensitive substring matches, where the plain "Stronghold" test also accepts any level
    /// name that contains that word.
    /// </summary>
    private static bool IsMinecraftLevelName(string? levelName)
    {
        if (string.IsNullOrEmpty(levelName))
            return false;

        return levelName.IndexOf("Minecraft Village", StringComparison.OrdinalIgnoreCase) >= 0
            || levelName.IndexOf("Minecraft Cave", StringComparison.OrdinalIgnoreCase) >= 0
            || levelName.IndexOf("Minecraft Stronghold", StringComparison.OrdinalIgnoreCase) >= 0
            || levelName.IndexOf("Stronghold", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Returns the transform of an active avatar whose isLocal or isLocalPlayer is true. Otherwise
    /// it returns the first avatar found, without checking whether it is active, and it returns
    /// null when there is none or on any error.
    /// </summary>
    private static Transform? FindAnyPlayerTransform()
    {
        try
        {
            Type? playerAvatarType = FindLoadedType("PlayerAvatar");
            if (playerAvatarType == null) return null;
            UnityEngine.Object[]? objs = UnityEngine.Object.FindObjectsOfType(playerAvatarType);
            if (objs == null || objs.Length == 0) return null;

            foreach (UnityEngine.Object obj in objs)
            {
                Component? avatar = obj as Component;
                if (avatar == null || avatar.gameObject == null || !avatar.gameObject.activeInHierarchy) continue;
                object? isLocal = GetMemberValue(avatar, "isLocal") ?? GetMemberValue(avatar, "isLocalPlayer");
                if (isLocal is bool flag && flag) return avatar.transform;
            }

            Component? first = objs[0] as Component;
            return first != null ? first.transform : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Convert.ToInt32 also accepts other numeric types, enums and numeric strings; any failure
    /// returns false with value left at -1.
    /// </summary>
    private static bool TryReadInt(object target, string name, out int value)
    {
        value = -1;
        try
        {
            object? raw = GetMemberValue(target, name);
            if (raw == null) return false;
            value = Convert.ToInt32(raw);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Tries a field first and then a readable property, public or non-public. Private members
    /// declared on base classes are not found by these lookups. A read that throws returns null,
    /// the same as a missing member.
    /// </summary>
    private static object? GetMemberValue(object target, string name)
    {
        if (target == null || string.IsNullOrEmpty(name)) return null;
        Type type = target.GetType();
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        FieldInfo? f = type.GetField(name, flags);
        if (f != null)
        {
            try { return f.GetValue(target); }
            catch { }
        }
        PropertyInfo? p = type.GetProperty(name, flags);
        if (p != null && p.CanRead)
        {
            try { return p.GetValue(target, null); }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Static counterpart of GetMemberValue, with the same field-then-property order and the same
    /// null result on failure.
    /// </summary>
    private static object? GetStaticMemberValue(Type type, string name)
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        FieldInfo? f = type.GetField(name, flags);
        if (f != null)
        {
            try { return f.GetValue(null); }
            catch { }
        }
        PropertyInfo? p = type.GetProperty(name, flags);
        if (p != null && p.CanRead)
        {
            try { return p.GetValue(null, null); }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Tries an exact full-name lookup in every assembly first, then a match on the simple name;
    /// assemblies whose types cannot be listed are skipped.
    /// </summary>
    private static Type? FindLoadedType(string simpleOrFullName)
    {
        Type? type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(simpleOrFullName, false)).FirstOrDefault(t => t != null);
        if (type != null) return type;
        foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                Type? found = asm.GetTypes().FirstOrDefault(t => t.Name == simpleOrFullName);
                if (found != null) return found;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Returns the first loaded assembly whose simple name matches, ignoring case, or null when no
    /// such assembly is loaded.
    /// </summary>
    private static Assembly? FindAssembly(string name)
    {
        return AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Strips nested TargetInvocationException layers from reflection Invoke calls so that the logs
    /// show the underlying exception.
    /// </summary>
    private static Exception Unwrap(Exception ex)
    {
        while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
        return ex;
    }

    /// <summary>
    /// Two decimals per axis, e.g. (1.5, 2, -3.25) becomes "(1.50,2.00,-3.25)".
    /// </summary>
    private static string Vec(Vector3 v) => '(' + v.x.ToString("0.00") + ',' + v.y.ToString("0.00") + ',' + v.z.ToString("0.00") + ')';

    /// <summary>
    /// Clears every per-level field; the cached zombie difficulty is left as it is.
    /// </summary>
    private static void ResetLevelState()
    {
        _trackedLevel = string.Empty;
        _levelSeenAt = -1f;
        _doneForLevel = false;
        _pendingVictim = null;
        _pendingAt = 0f;
        _replacementAttempts = 0;
    }

    /// <summary>
    /// Returns the position of the level point nearest by straight-line distance, e.g. points at 3
    /// and 8 units give the one at 3. If there are no points or the lookup throws, the input
    /// position is returned unchanged.
    /// </summary>
    private static Vector3 SnapToLevelPoint(Vector3 position)
    {
        try
        {
            LevelPoint? best = null;
            float bestDistance = float.MaxValue;
            foreach (LevelPoint point in SemiFunc.LevelPointsGetAll())
            {
                if (point == null)
                    continue;

                float distance = Vector3.Distance(position, point.transform.position);
                if (distance < bestDistance)
                {
                    best = point;
                    bestDistance = distance;
                }
            }

            if (best != null)
                return best.transform.position;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("MCZombie LIVE QUOTA: level point lookup failed, using enemy position: " + ex.Message);
        }

        return position;
    }
}
