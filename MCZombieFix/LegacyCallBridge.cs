/*
 * Adapts older calls from the mod to the current API. RegisterNetworkPrefabLegacyCompat,
 * GetValuableByNameCompat, SpawnNetworkPrefabLegacy and SpawnValuableLegacy forward straight to
 * NetworkPrefabCompat and ValuableCompat. WarpCompat and ReleaseObjectLegacy use reflection at run
 * time to find and invoke a matching member. ReleaseObjectLegacy needs a PhotonView ID, which it
 * looks for first through the coroutine context and then through the grabber's members; both
 * searches end in TryResolvePhotonViewId and finally ReadViewId. Every resolver returns -1 instead
 * of throwing, so any positive number means an ID was found, and a failure in one source just
 * moves on to the next. WarpCompat and ReleaseObjectLegacy never let an exception reach the
 * caller; they report it through Plugin.Log, which may be null.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MCZombieFix
{
    /// <summary>
    /// Compat bridges for pre-REPOLib-4 API calls.
    /// </summary>
    public static class LegacyCallBridge
    {
        public static void RegisterNetworkPrefabLegacyCompat(GameObject prefab)
        {
            NetworkPrefabCompat.RegisterLegacy(prefab);
        }

        public static ValuableObject GetValuableByNameCompat(string valuableName)
        {
            return ValuableCompat.GetByNameLegacy(valuableName);
        }

        // Forwards a legacy Warp(Vector3) call to whatever Warp the agent object exposes.
        public static void WarpCompat(object enemyNavMeshAgent, Vector3 position)
        {
            // A null agent returns at once, without a log line.
            if (enemyNavMeshAgent == null) return;

            try
            {
                // Public and non-public instance methods both count, but only a Warp with exactly
                // one Vector3 parameter matches. An overload such as Warp(Vector3, bool) is passed
                // over, and the search moves on to the agent's fields.
                var agentType = enemyNavMeshAgent.GetType();

                // Try a Warp(Vector3) method on the object itself first.
                var directWarp = agentType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == "Warp"
                        && m.GetParameters().Length == 1
                        && m.GetParameters()[0].ParameterType == typeof(Vector3));
                if (directWarp != null)
                {
                    directWarp.Invoke(enemyNavMeshAgent, new object[] { position });
                    // Returning here means the inner-agent and transform steps are never applied
                    // as well.
                    return;
                }

                // Otherwise forward to an inner UnityEngine.AI.NavMeshAgent field.
                for (var type = agentType; type != null; type = type.BaseType)
                {
                    // Fields are listed per type in the hierarchy because GetFields does not
                    // return private fields declared on base types. The field type is matched by
                    // its full name as text, so no compile-time reference to the AI module is
                    // needed.
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        var fieldType = field.FieldType;
                        if (fieldType.FullName != "UnityEngine.AI.NavMeshAgent")
                            continue;

                        var nav = field.GetValue(enemyNavMeshAgent);
                        // A field holding null is skipped, and the next candidate field is tried.
                        if (nav == null) continue;

                        // At this stage only a public Warp(Vector3) is accepted. The first
                        // non-null NavMeshAgent field whose value has one wins, and the others are
                        // not touched.
                        var warpMethod = nav.GetType().GetMethod("Warp", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(Vector3) }, null);
                        if (warpMethod != null)
                        {
                            warpMethod.Invoke(nav, new object[] { position });
                            return;
                        }
                    }
                }

                // Last-resort fallback: move the component's transform directly.
                var component = enemyNavMeshAgent as Component;
                // The as-cast gives null for an object that is not a Component, and Unity's
                // overloaded != treats a destroyed component as null too. In both cases nothing
                // moves and nothing is logged.
                if (component != null)
                    component.transform.position = position;
            }
            catch (Exception ex)
            {
                // An error thrown inside an invoked Warp arrives wrapped in
                // TargetInvocationException and is logged whole, with the outer exception
                // included.
                Plugin.Log?.LogError("MCZombie WarpCompat failed: " + ex);
            }
        }

        public static GameObject SpawnNetworkPrefabLegacy(string prefabId, Vector3 position, Quaternion rotation, byte group, object[] data)
        {
            return NetworkPrefabCompat.SpawnLegacy(prefabId, position, rotation, group, data);
        }

        public static GameObject SpawnValuableLegacy(object valuable, Vector3 position, Quaternion rotation)
        {
            return ValuableCompat.SpawnLegacy(valuable, position, rotation);
        }

        // Rotten Flesh used PhysGrabber.ReleaseObject(float); the current API is
        // ReleaseObject(int viewID, float force). Resolve the held item's view ID here
        // and forward to the current API.
        public static void ReleaseObjectLegacy(object physGrabber, float force, object coroutineContext)
        {
            // A null grabber returns without logging anything.
            if (physGrabber == null) return;

            try
            {
                // The eat context is tried first because the coroutine closure points at the flesh
                // item itself. The grabber's fields are only a guess based on member names. A
                // result of 0 or less means no ID was found.
                var heldPhotonViewId = TryResolvePhotonViewIdFromEatContext(coroutineContext);
                if (heldPhotonViewId <= 0)
                    heldPhotonViewId = TryResolveGrabbedPhotonViewId(physGrabber);

                // When neither source yields an ID, nothing is released and the warning is the
                // only trace.
                if (heldPhotonViewId <= 0)
                {
                    Plugin.Log?.LogWarning("Rotten Flesh ReleaseObject bridge: could not resolve held item PhotonView ID.");
                    return;
                }

                // The lookup is by the parameter types (int, float) and includes non-public
                // methods, so the old ReleaseObject(float) signature cannot be picked here.
                var releaseObject = physGrabber.GetType().GetMethod(
                    "ReleaseObject",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new[] { typeof(int), typeof(float) },
                    null);

                if (releaseObject == null)
                {
                    Plugin.Log?.LogWarning("Rotten Flesh ReleaseObject bridge: current ReleaseObject(int, float) was not found.");
                    return;
                }

                // An exception thrown inside ReleaseObject comes back wrapped in a
                // TargetInvocationException, so the handler below logs the inner exception.
                releaseObject.Invoke(physGrabber, new object[] { heldPhotonViewId, force });
                // This info line is written only after Invoke returns normally.
                Plugin.Log?.LogInfo("Rotten Flesh: legacy PhysGrabber.ReleaseObject(float) adapted to ReleaseObject(viewID=" + heldPhotonViewId + ", force=" + force + ").");
            }
            catch (TargetInvocationException ex)
            {
                // The wrapper itself is logged when it carries no inner exception.
                Plugin.Log?.LogError("Rotten Flesh ReleaseObject bridge failed: " + (ex.InnerException ?? ex));
            }
            catch (Exception ex)
            {
                // Reflection lookup errors, such as an ambiguous match from GetMethod, arrive here
                // unwrapped.
                Plugin.Log?.LogError("Rotten Flesh ReleaseObject bridge failed: " + ex);
            }
        }

        /// <summary>
        /// Returns the first positive view ID reachable from a coroutine object. The object behind
        /// its &lt;&gt;4__this field is tried first, or the context itself when that field is
        /// missing or null; after that, suitably named fields of the context are tried. Any
        /// exception ends the search with -1.
        /// </summary>
        private static int TryResolvePhotonViewIdFromEatContext(object coroutineContext)
        {
            // -1 is the shared not-found value of all the resolvers here.
            if (coroutineContext == null) return -1;

            try
            {
                var root = coroutineContext;
                var rootType = root.GetType();

                // A compiler-generated closure may contain <>4__this pointing at the Rotten Flesh instance.
                var displayThis = rootType.GetField("<>4__this", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // A missing field or a null value leaves root as the context itself, so
                // TryResolvePhotonViewId then probes the coroutine object directly.
                if (displayThis != null)
                {
                    var displayValue = displayThis.GetValue(root);
                    if (displayValue != null)
                        root = displayValue;
                }

                var directViewId = TryResolvePhotonViewId(root);
                if (directViewId > 0)
                    return directViewId;

                foreach (var field in rootType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var name = field.Name ?? string.Empty;
                    // Only fields whose names contain "this", "flesh" or "valuable" are checked,
                    // so unrelated captured values are not searched.
                    if (name.IndexOf("this", StringComparison.OrdinalIgnoreCase) < 0
                        && name.IndexOf("flesh", StringComparison.OrdinalIgnoreCase) < 0
                        && name.IndexOf("valuable", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    // The value is read from the original context, not from root, because these
                    // fields belong to the context's own type.
                    var value = field.GetValue(coroutineContext);
                    var viewId = TryResolvePhotonViewId(value);
                    if (viewId > 0)
                        return viewId;
                }
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// Walks the grabber's type and then each base type. At each level it tests fields first
        /// and then non-indexed properties whose names pass the filter, and returns the first
        /// positive ID. For example, a field named grabbedPhysGrabObject passes on "grab", and its
        /// value goes to TryResolvePhotonViewId, which can then reach that object's photonView or
        /// components.
        /// </summary>
        private static int TryResolveGrabbedPhotonViewId(object physGrabber)
        {
            if (physGrabber == null) return -1;

            try
            {
                // The walk runs up to System.Object, so members of every base class are
                // candidates, in order from most derived.
                for (var type = physGrabber.GetType(); type != null; type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        var name = field.Name ?? string.Empty;
                        // Both fields and properties are filtered by name. A member whose getter
                        // throws is skipped instead of ending the whole search.
                        if (name.IndexOf("grab", StringComparison.OrdinalIgnoreCase) < 0
                            && name.IndexOf("held", StringComparison.OrdinalIgnoreCase) < 0
                            && name.IndexOf("object", StringComparison.OrdinalIgnoreCase) < 0
                            && name.IndexOf("target", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;

                        object value;
                        try { value = field.GetValue(physGrabber); } catch { continue; }
                        var viewId = TryResolvePhotonViewId(value);
                        if (viewId > 0) return viewId;
                    }

                    foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        // Indexers are skipped because GetValue with a null index argument cannot
                        // read them.
                        if (property.GetIndexParameters().Length != 0) continue;
                        var name = property.Name ?? string.Empty;
                        if (name.IndexOf("grab", StringComparison.OrdinalIgnoreCase) < 0
                            && name.IndexOf("held", StringComparison.OrdinalIgnoreCase) < 0
                            && name.IndexOf("object", StringComparison.OrdinalIgnoreCase) < 0
                            && name.IndexOf("target", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;

                        object value;
                        try { value = property.GetValue(physGrabber, null); } catch { continue; }
                        var viewId = TryResolvePhotonViewId(value);
                        if (viewId > 0) return viewId;
                    }
                }
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// depth counts wrapper hops. Only the final hop stage stops at depth 2, so the value, its
        /// photonView members and its components are still examined there. Trace: a component
        /// passed at depth 0 is checked by name, then through its GameObject's components. Next its
        /// gameObject and transform are followed at depth 1, and the members of those at depth 2,
        /// after which no further hop is taken.
        /// </summary>
        private static int TryResolvePhotonViewId(object value, int depth = 0)
        {
            if (value == null) return -1;

            try
            {
                var valueType = value.GetType();
                // Type names are matched as text so this works without a compile-time dependency.
                // The checks run from cheapest to broadest: the value itself, then named
                // photonView members, then components, then wrapper hops.
                if ((valueType.FullName ?? string.Empty).IndexOf("PhotonView", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The type name contains PhotonView in some letter case, so the value is read
                    // directly. A result of 0 or less falls through to the remaining checks.
                    var viewId = ReadViewId(value);
                    if (viewId > 0) return viewId;
                }

                // Each of the three spellings is tried as a field and then as a property, and the
                // first positive ID wins.
                var candidateNames = new[] { "photonView", "PhotonView", "_photonView" };
                foreach (var candidateName in candidateNames)
                {
                    var field = valueType.GetField(candidateName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field != null)
                    {
                        var viewId = ReadViewId(field.GetValue(value));
                        if (viewId > 0) return viewId;
                    }

                    var property = valueType.GetProperty(candidateName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (property != null && property.GetIndexParameters().Length == 0)
                    {
                        var viewId = ReadViewId(property.GetValue(value, null));
                        if (viewId > 0) return viewId;
                    }
                }

                // A GameObject is searched as given, while a Component is replaced by its
                // GameObject, so its sibling components are searched as well. Both as-casts give
                // null for any other value, and then this step is skipped.
                var component = value as Component;
                var gameObject = value as GameObject;
                if (component != null) gameObject = component.gameObject;

                if (gameObject != null)
                {
                    // GetComponents can return null entries, which the next line skips.
                    foreach (var candidateComponent in gameObject.GetComponents<Component>())
                    {
                        if (candidateComponent == null) continue;
                        var componentTypeName = candidateComponent.GetType().FullName ?? string.Empty;
                        if (componentTypeName.IndexOf("PhotonView", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        var viewId = ReadViewId(candidateComponent);
                        if (viewId > 0) return viewId;
                    }
                }

                // Bounded hops through common wrapper fields/properties, then resolve below.
                if (depth >= 2) return -1;
                // Following transform leads to a Transform, whose gameObject leads back to the
                // same object one level deeper. ReferenceEquals only stops a value that returns
                // itself, so the depth limit is what ends such cycles.
                var hopNames = new[] { "gameObject", "GameObject", "transform", "Transform", "physGrabObject", "PhysGrabObject" };
                foreach (var hopName in hopNames)
                {
                    var field = valueType.GetField(hopName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field != null)
                    {
                        var nested = field.GetValue(value);
                        if (nested != null && !ReferenceEquals(nested, value))
                        {
                            var viewId = TryResolvePhotonViewId(nested, depth + 1);
                            if (viewId > 0) return viewId;
                        }
                    }

                    var property = valueType.GetProperty(hopName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (property != null && property.GetIndexParameters().Length == 0)
                    {
                        var nested = property.GetValue(value, null);
                        if (nested != null && !ReferenceEquals(nested, value))
                        {
                            var viewId = TryResolvePhotonViewId(nested, depth + 1);
                            if (viewId > 0) return viewId;
                        }
                    }
                }
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// ViewID is read as a property first and then as a field. It is converted with
        /// Convert.ToInt32, and any failure returns -1.
        /// </summary>
        private static int ReadViewId(object photonView)
        {
            if (photonView == null) return -1;

            try
            {
                var type = photonView.GetType();
                var property = type.GetProperty("ViewID", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    var result = property.GetValue(photonView, null);
                    // Convert.ToInt32 throws on a non-numeric value or one outside the int range,
                    // and the catch below turns that into -1.
                    if (result != null) return Convert.ToInt32(result);
                }

                // The field is tried only when the property is missing, indexed or returned null.
                var field = type.GetField("ViewID", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    var result = field.GetValue(photonView);
                    if (result != null) return Convert.ToInt32(result);
                }
            }
            catch
            {
            }

            return -1;
        }
    }
}
