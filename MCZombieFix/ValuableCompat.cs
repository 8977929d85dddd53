/*
 * Adapts older valuable spawn and lookup calls to whatever the loaded REPOLib assembly offers,
 * found at runtime by reflection instead of compile-time binding. SpawnLegacy tries each public
 * static SpawnValuable overload: TryBuildArgs builds an argument array for it, and ToGameObject
 * unwraps what it returns. GetByNameLegacy tries REPOLib lookup methods that take one string, then
 * scans loaded ValuableObject assets by normalized name. ToGameObject and ToValuableObject search
 * wrapper objects recursively through a fixed list of property and field names. Both entry points
 * catch every exception, log it and return null rather than throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MCZombieFix
{
    internal static class ValuableCompat
    {
        /// <summary>
        /// Returns the spawned GameObject or null. The valuable argument may be a GameObject, a
        /// component or a wrapper, and the prefab is derived from it through ToGameObject.
        /// </summary>
        internal static GameObject SpawnLegacy(object valuable, Vector3 position, Quaternion rotation)
        {
            try
            {
                if (valuable == null)
                    return null;

                var prefab = ToGameObject(valuable);
                // The assembly is matched by simple name, ignoring case, among those already
                // loaded. If it or the type is absent, the exception below goes to the outer
                // catch, which logs an error and returns null, so the local Instantiate fallback
                // is not reached in that case.
                var repo = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "REPOLib", StringComparison.OrdinalIgnoreCase));
                var type = repo?.GetType("REPOLib.Modules.Valuables", false);
                if (type == null)
                    throw new MissingMemberException("REPOLib.Modules.Valuables not found.");

                // Overloads are tried in the order reflection lists them, and the first that
                // yields a non-null GameObject wins. Overloads whose parameters cannot all be
                // filled get null from TryBuildArgs and are skipped.
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m => m.Name == "SpawnValuable"))
                {
                    var args = TryBuildArgs(method.GetParameters(), valuable, prefab, position, rotation);
                    if (args == null)
                        continue;
                    try
                    {
                        // A call that returns null, or an object with no reachable GameObject,
                        // falls through to the next overload.
                        var result = ToGameObject(method.Invoke(null, args));
                        if (result != null)
                        {
                            Plugin.Log.LogInfo("PaintedUtils: legacy SpawnValuable adapted through " + Describe(method) + ".");
                            return result;
                        }
                    }
                    catch (TargetInvocationException tie)
                    {
                        // Invoke wraps any exception thrown inside the called method in
                        // TargetInvocationException, so the inner message is the useful one.
                        Plugin.Log.LogWarning("SpawnValuable overload failed: " + (tie.InnerException?.Message ?? tie.Message));
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("SpawnValuable overload failed: " + ex.Message);
                    }
                }

                // Host-only singleplayer fallback. In MP, never impersonate a networked spawn.
                if (prefab != null && IsHostOrSingleplayer())
                {
                    // Reached only when a prefab was resolved and this machine is host or not
                    // networked. A plain Instantiate creates the object only locally.
                    var local = UnityEngine.Object.Instantiate(prefab, position, rotation);
                    Plugin.Log.LogWarning("PaintedUtils: no modern SpawnValuable overload matched; used host-only local Instantiate fallback.");
                    return local;
                }

                Plugin.Log.LogWarning("PaintedUtils: no compatible modern SpawnValuable overload found.");
                return null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("PaintedUtils SpawnValuable compatibility failed: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Returns null for a null or empty name, or when nothing matches. Reflection lookups are
        /// tried before the scan of loaded assets.
        /// </summary>
        internal static ValuableObject GetByNameLegacy(string valuableName)
        {
            if (string.IsNullOrEmpty(valuableName))
                return null;

            try
            {
                var repo = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "REPOLib", StringComparison.OrdinalIgnoreCase));
                var type = repo?.GetType("REPOLib.Modules.Valuables", false);
                if (type != null)
                {
                    // Candidate methods take exactly one string parameter and have "Valuable" or
                    // "Prefab" in their name, ignoring case. An exception from one candidate is
                    // swallowed so that the next one is still tried.
                    foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m =>
                        m.GetParameters().Length == 1
                        && m.GetParameters()[0].ParameterType == typeof(string)
                        && (m.Name.IndexOf("Valuable", StringComparison.OrdinalIgnoreCase) >= 0
                            || m.Name.IndexOf("Prefab", StringComparison.OrdinalIgnoreCase) >= 0)))
                    {
                        try
                        {
                            var found = ToValuableObject(method.Invoke(null, new object[] { valuableName }));
                            if (found != null)
                            {
                                Plugin.Log.LogInfo("PaintedUtils: legacy GetValuableByName adapted through " + Describe(method) + " for '" + valuableName + "'.");
                                return found;
                            }
                        }
                        catch { }
                    }
                }

                // Asset fallback keeps enough compatibility for painted prefabs already loaded by the game.
                foreach (var valuable in Resources.FindObjectsOfTypeAll<ValuableObject>())
                {
                    if (valuable == null)
                        continue;
                    // The GameObject name is preferred. Both sides go through NormalizeName, so
                    // "Gold Bar" matches "gold-bar(Clone)", and the first match in enumeration
                    // order is returned.
                    var name = valuable.gameObject != null ? valuable.gameObject.name : valuable.name;
                    if (NormalizeName(name) == NormalizeName(valuableName))
                    {
                        Plugin.Log.LogInfo("PaintedUtils: legacy GetValuableByName resolved from loaded assets for '" + valuableName + "'.");
                        return valuable;
                    }
                }

                Plugin.Log.LogWarning("PaintedUtils: valuable not found by legacy name '" + valuableName + "'.");
                return null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("PaintedUtils GetValuableByName compatibility failed: " + ex);
                return null;
            }
        }

        /// <summary>
        /// The Unity null checks use UnityEngine.Object's overloaded equality, so destroyed objects
        /// count as null. For any other type, each listed name is probed as a property and then as
        /// a field, and the value found is unwrapped recursively. Exceptions thrown by getters are
        /// ignored.
        /// </summary>
        private static ValuableObject ToValuableObject(object value)
        {
            if (value == null) return null;
            if (value is ValuableObject vo && vo != null) return vo;
            if (value is GameObject go && go != null) return go.GetComponent<ValuableObject>();
            if (value is Component c && c != null) return c.GetComponent<ValuableObject>();

            var type = value.GetType();
            foreach (var name in new[] { "Prefab", "prefab", "Value", "value", "GameObject", "gameObject" })
            {
                var prop = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (prop != null && prop.GetIndexParameters().Length == 0)
                {
                    try
                    {
                        var nested = ToValuableObject(prop.GetValue(value, null));
                        if (nested != null) return nested;
                    }
                    catch { }
                }

                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    try
                    {
                        var nested = ToValuableObject(field.GetValue(value));
                        if (nested != null) return nested;
                    }
                    catch { }
                }
            }

            return null;
        }

        /// <summary>
        /// Example: " Gold-Bar (Clone) " becomes "goldbar".
        /// </summary>
        private static string NormalizeName(string value)
        {
            // Null or empty input gives an empty string. A trailing "(Clone)" is removed once,
            // ignoring case, and after that only letters and digits are kept, lowercased with the
            // invariant culture.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var trimmed = value.Trim();
            if (trimmed.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
                trimmed = trimmed.Substring(0, trimmed.Length - "(Clone)".Length).Trim();
            return new string(trimmed.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        /// <summary>
        /// Returns null when any parameter cannot be filled. The checks run in order: Vector3 and
        /// Quaternion come first, then any type the valuable is an instance of. A parameter typed
        /// object therefore receives the valuable itself, and a GameObject parameter does too when
        /// the valuable is a GameObject. A string parameter gets the prefab name, or "" when no
        /// prefab was resolved.
        /// </summary>
        private static object[] TryBuildArgs(ParameterInfo[] parameters, object valuable, GameObject prefab, Vector3 position, Quaternion rotation)
        {
            var args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                var p = parameters[i];
                var t = p.ParameterType;

                if (t == typeof(Vector3)) args[i] = position;
                else if (t == typeof(Quaternion)) args[i] = rotation;
                else if (t.IsInstanceOfType(valuable)) args[i] = valuable;
                else if (t == typeof(GameObject)) args[i] = prefab;
                else if (t == typeof(string)) args[i] = prefab != null ? prefab.name : string.Empty;
                else
                {
                    object value = null;
                    // For types whose name contains "PrefabRef", an instance already registered
                    // with REPOLib is preferred. Only if none is found is a new one constructed
                    // from the prefab.
                    if (t.Name.IndexOf("PrefabRef", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        value = FindValuablePrefabRef(t, prefab);
                        if (value == null)
                            value = ConstructPrefabRef(t, prefab);
                    }

                    // Fallbacks in order: the declared default value, false for bool, then a
                    // zero-initialized struct. A reference-type parameter with no default value
                    // rules out the whole overload.
                    if (value != null && t.IsInstanceOfType(value))
                        args[i] = value;
                    else if (p.HasDefaultValue)
                        args[i] = p.DefaultValue;
                    else if (t == typeof(bool))
                        args[i] = false;
                    else if (t.IsValueType)
                        args[i] = Activator.CreateInstance(t);
                    else
                        return null;
                }
            }
            return args;
        }

        /// <summary>
        /// Scans REPOLib's static AllValuables for entries of the expected type. A reference match
        /// on the prefab returns at once; otherwise the first entry whose prefab name matches,
        /// ignoring case, is returned. Any exception yields null.
        /// </summary>
        private static object FindValuablePrefabRef(Type expectedType, GameObject prefab)
        {
            if (prefab == null)
                return null;

            try
            {
                var repoModule = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "REPOLib", StringComparison.OrdinalIgnoreCase))
                    ?.GetType("REPOLib.Modules.Valuables", false);
                var allValuables = repoModule?.GetProperty("AllValuables", BindingFlags.Public | BindingFlags.Static)
                    ?.GetValue(null, null) as IEnumerable;

                if (allValuables == null)
                    return null;

                object nameFallback = null;
                foreach (var candidate in allValuables)
                {
                    if (candidate == null || !expectedType.IsInstanceOfType(candidate))
                        continue;

                    var candidatePrefab = ToGameObject(candidate);
                    if (candidatePrefab == null)
                        continue;

                    if (candidatePrefab == prefab)
                        return candidate;

                    if (nameFallback == null &&
                        string.Equals(candidatePrefab.name, prefab.name, StringComparison.OrdinalIgnoreCase))
                        nameFallback = candidate;
                }

                return nameFallback;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Uses the first constructor in reflection order that takes a single GameObject or a
        /// single string; the string form receives the prefab name. Returns null if none fits or if
        /// the constructor throws.
        /// </summary>
        private static object ConstructPrefabRef(Type targetType, GameObject prefab)
        {
            if (targetType == null || prefab == null)
                return null;

            try
            {
                foreach (var ctor in targetType.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    var parameters = ctor.GetParameters();
                    if (parameters.Length == 1 && parameters[0].ParameterType == typeof(GameObject))
                        return ctor.Invoke(new object[] { prefab });
                    if (parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
                        return ctor.Invoke(new object[] { prefab.name });
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Member names are probed in order, each as a property and then as a field. The nested !=
        /// value check skips members that return the object itself, which would otherwise recurse
        /// without end. An exception on one name moves on to the next.
        /// </summary>
        private static GameObject ToGameObject(object value)
        {
            if (value == null) return null;
            if (value is GameObject go && go != null) return go;
            if (value is Component c && c != null) return c.gameObject;

            var type = value.GetType();
            foreach (var name in new[] { "gameObject", "GameObject", "prefab", "Prefab" })
            {
                try
                {
                    var prop = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (prop != null && prop.GetIndexParameters().Length == 0)
                    {
                        var nested = prop.GetValue(value, null);
                        if (nested != value)
                        {
                            var nestedGo = ToGameObject(nested);
                            if (nestedGo != null) return nestedGo;
                        }
                    }
                    var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field != null)
                    {
                        var nested = field.GetValue(value);
                        if (nested != value)
                        {
                            var nestedGo = ToGameObject(nested);
                            if (nestedGo != null) return nestedGo;
                        }
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Returns true when Photon is not loaded or no room is joined. Inside a room it returns
        /// true only for the master client, and it returns false when reflection fails, which
        /// blocks the local spawn fallback.
        /// </summary>
        private static bool IsHostOrSingleplayer()
        {
            try
            {
                // The assembly-qualified name makes GetType return null when that assembly is not
                // loaded, rather than throw.
                var photon = Type.GetType("Photon.Pun.PhotonNetwork, PhotonUnityNetworking");
                if (photon == null) return true;
                var inRoom = photon.GetProperty("InRoom", BindingFlags.Public | BindingFlags.Static);
                if (inRoom != null && Convert.ToBoolean(inRoom.GetValue(null, null)))
                {
                    var master = photon.GetProperty("IsMasterClient", BindingFlags.Public | BindingFlags.Static);
                    return master != null && Convert.ToBoolean(master.GetValue(null, null));
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Formats the overload for logs as declaring type, method name and parameter type names,
        /// for example "REPOLib.Modules.Valuables.SpawnValuable(GameObject, Vector3)".
        /// </summary>
        private static string Describe(MethodInfo method)
        {
            return method.DeclaringType?.FullName + "." + method.Name + "(" + string.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name)) + ")";
        }
    }
}
