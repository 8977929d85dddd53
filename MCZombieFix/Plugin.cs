using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace MCZombieFix
{
    // =========================================================================
    // ENEMY REGISTRATION
    // =========================================================================
    internal static class EnemyRegistration
    {
        internal static object LastMCZombieSetup { get; private set; }

        /// <summary>
        /// Everything is reached through reflection, so the plugin loads without binding to REPOLib
        /// types at compile time. Any missing type, field, prefab or method throws before
        /// RegisterEnemy is called, so REPOLib never receives a partly filled EnemyContent.
        /// </summary>
        internal static void RegisterEnemy(object setup)
        {
            if (setup == null) return;
            // The setup is stored before any check can throw, so it is kept even when registration
            // fails.
            LastMCZombieSetup = setup;

            var repoLib = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "REPOLib", StringComparison.OrdinalIgnoreCase));
            if (repoLib == null) throw new InvalidOperationException("REPOLib assembly not loaded.");

            var contentType = repoLib.GetType("REPOLib.Objects.Sdk.EnemyContent", false);
            var modulesType = repoLib.GetType("REPOLib.Modules.Enemies", false);
            if (contentType == null || modulesType == null)
                throw new MissingMemberException("REPOLib 4 EnemyContent/Enemies type not found.");

            var content = CreateScriptableObject(contentType);
            if (content == null) throw new InvalidOperationException("Could not create EnemyContent.");

            var setupField = contentType.GetField("_setup", BindingFlags.Instance | BindingFlags.NonPublic);
            var spawnField = contentType.GetField("_spawnObjects", BindingFlags.Instance | BindingFlags.NonPublic);
            if (setupField == null || spawnField == null)
                throw new MissingFieldException("EnemyContent._setup/_spawnObjects not found.");

            var prefabs = FindMCZombiePrefabs();
            if (prefabs.Count == 0) throw new InvalidOperationException("Prefab 'Enemy - MCZombie' not found.");

            // The private _setup and _spawnObjects fields are filled directly because EnemyContent
            // is created in code instead of being loaded as an asset.
            setupField.SetValue(content, setup);
            AssignSpawnObjects(spawnField, content, prefabs);

            var register = modulesType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "RegisterEnemy"
                                     && m.GetParameters().Length == 1
                                     && m.GetParameters()[0].ParameterType == contentType);
            if (register == null) throw new MissingMethodException("REPOLib Enemies.RegisterEnemy(EnemyContent) not found.");

            register.Invoke(null, new[] { content });
            Plugin.Log.LogInfo("MCZombie registered through REPOLib 4.");
        }

        private static object CreateScriptableObject(Type contentType)
        {
            var scriptableObjectType = FindLoadedType("UnityEngine.ScriptableObject");
            var createInstance = scriptableObjectType?.GetMethod(
                "CreateInstance",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(Type) },
                null);
            return createInstance?.Invoke(null, new object[] { contentType });
        }

        private static List<object> FindMCZombiePrefabs()
        {
            var result = new List<object>();
            var assetBundleType = FindLoadedType("UnityEngine.AssetBundle");
            var gameObjectType = FindLoadedType("UnityEngine.GameObject");
            if (assetBundleType == null || gameObjectType == null) return result;

            var getAll = assetBundleType.GetMethod(
                "GetAllLoadedAssetBundles",
                BindingFlags.Public | BindingFlags.Static);
            if (!(getAll?.Invoke(null, null) is IEnumerable bundles))
                return result;

            var loadAllGeneric = assetBundleType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == "LoadAllAssets"
                                     && m.IsGenericMethodDefinition
                                     && m.GetParameters().Length == 0);
            if (loadAllGeneric == null) return result;

            var loadAll = loadAllGeneric.MakeGenericMethod(gameObjectType);
            var nameProperty = gameObjectType.GetProperty(
                "name",
                BindingFlags.Public | BindingFlags.Instance);

            foreach (var bundle in bundles)
            {
                if (bundle == null) continue;

                Array loadedAssets;
                // A bundle that throws while loading its assets is skipped, so other bundles are
                // still searched.
                try { loadedAssets = loadAll.Invoke(bundle, null) as Array; }
                catch { continue; }
                if (loadedAssets == null) continue;

                foreach (var asset in loadedAssets)
                {
                    if (asset == null) continue;
                    // The match is a case-insensitive substring test, so variant prefabs whose
                    // names contain "Enemy - MCZombie" are collected as well. Contains keeps out
                    // duplicates when the same object shows up more than once.
                    var assetName = nameProperty?.GetValue(asset, null) as string ?? string.Empty;
                    if (assetName.IndexOf("Enemy - MCZombie", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    if (!result.Contains(asset)) result.Add(asset);
                }
            }

            return result;
        }

        private static void AssignSpawnObjects(FieldInfo field, object target, List<object> prefabs)
        {
            var fieldType = field.FieldType;
            if (!fieldType.IsGenericType || fieldType.GetGenericTypeDefinition() != typeof(List<>))
                throw new InvalidOperationException("Unsupported _spawnObjects type: " + fieldType.FullName);

            var itemType = fieldType.GetGenericArguments()[0];
            var list = (IList)Activator.CreateInstance(fieldType);
            foreach (var prefab in prefabs)
            {
                // Only prefabs that the list's element type can hold are added. If none fit, the
                // method throws instead of storing an empty list.
                if (prefab == null || !itemType.IsInstanceOfType(prefab)) continue;
                list.Add(prefab);
            }
            if (list.Count == 0)
                throw new InvalidOperationException("No MCZombie prefab compatible with _spawnObjects.");

            field.SetValue(target, list);
        }

        private static Type FindLoadedType(string fullName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(fullName, false);
                if (type != null) return type;
            }
            return null;
        }
    }

    // ---------------------------------------------------------------------------
    // FLESH SICKNESS AFTER EATING ROTTEN FLESH
    // ---------------------------------------------------------------------------
    internal sealed class FleshSickness : MonoBehaviour
    {
        /// <summary>
        /// Custom event code for the puke broadcast. It must stay below 200, because Photon
        /// reserves codes from 200 up, and it must not clash with other custom event codes in the
        /// same room.
        /// </summary>
        private const byte PukeEventCode = 173;
        private const float SicknessDuration = 45f;
        private const float PukeDuration = 3f;
        /// <summary>
        /// Instance IDs of flesh objects that have already been eaten. The set is static and shared
        /// by all instances.
        /// </summary>
        private static readonly HashSet<int> EatenFlesh = new HashSet<int>();
        private static FleshSickness _instance;
        private static GameObject _pukeTemplate;
        private static bool _templateMissingLogged;
        private float _sickUntil = -1f;
        private float _nextPukeAt = -1f;
        private bool _eventSubscribed;

        /// <summary>
        /// The component is added before the patch attempt, so the puke event can still be handled
        /// even when EatFlesh cannot be patched.
        /// </summary>
        internal static void Install(Harmony harmony, GameObject host)
        {
            _instance = host.AddComponent<FleshSickness>();
            var type = AccessTools.TypeByName("MCZombieMod.Items.RottenFleshValuable");
            var method = type != null ? AccessTools.Method(type, "EatFlesh") : null;
            if (method == null)
            {
                Plugin.Log.LogWarning("Rotten Flesh sickness unavailable: RottenFleshValuable.EatFlesh not found.");
                return;
            }
            harmony.Patch(
                original: method,
                prefix: new HarmonyMethod(typeof(FleshSickness).GetMethod("EatFleshPrefix", BindingFlags.Static | BindingFlags.NonPublic)),
                postfix: new HarmonyMethod(typeof(FleshSickness).GetMethod("EatFleshPostfix", BindingFlags.Static | BindingFlags.NonPublic)));
            Plugin.Log.LogInfo("Rotten Flesh eating guard and sickness effect installed.");
        }

        /// <summary>
        /// Returning false makes Harmony skip the original EatFlesh, so each flesh instance can be
        /// eaten at most once: HashSet.Add is false when that instance ID was already recorded. A
        /// null instance is also skipped. IDs are never removed, so the guard lasts for the whole
        /// process.
        /// </summary>
        private static bool EatFleshPrefix(MonoBehaviour __instance)
        {
            if (__instance == null) return false;
            return EatenFlesh.Add(__instance.GetInstanceID());
        }

        /// <summary>
        /// Harmony's postfix runs even when the prefix skipped the original, so __runOriginal keeps
        /// a repeated eat from starting or extending the sickness. Only the local player's own
        /// avatar starts sickness here; other clients learn of it through the puke event.
        /// </summary>
        private static void EatFleshPostfix(GameObject player, bool __runOriginal)
        {
            if (!__runOriginal) return;
            if (Plugin.FleshSicknessEffect == null || !Plugin.FleshSicknessEffect.Value) return;
            if (_instance == null) return;

            var avatar = player != null ? player.GetComponent<PlayerAvatar>() : null;
            if (avatar == null || avatar != PlayerAvatar.instance) return;

            _instance.StartSickness();
        }

        private void StartSickness()
        {
            // Eating again while sick extends the sickness to 45 seconds from now but keeps the
            // puke schedule that is already running.
            var wasSick = Time.time < _sickUntil;
            _sickUntil = Time.time + SicknessDuration;
            if (!wasSick)
            {
                _nextPukeAt = Time.time + UnityEngine.Random.Range(4f, 7f);
                Plugin.Log.LogInfo("Rotten Flesh: local player is sick for " + SicknessDuration + "s.");
            }
        }

        private void Update()
        {
            // The event handler is attached once, and only after a multiplayer level has finished
            // generating, so no puke event is handled before avatars and their PhotonViews exist.
            // The flag keeps later frames from adding the same handler again.
            if (!_eventSubscribed && GameManager.instance != null && SemiFunc.IsMultiplayer())
            {
                var level = LevelGenerator.Instance;
                if (level != null && level.Generated)
                {
                    PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                    _eventSubscribed = true;
                }
            }

            // A negative _sickUntil means not sick. Both timers go back to -1 when sickness ends,
            // so the next StartSickness picks a fresh first puke delay.
            if (_sickUntil < 0f) return;
            if (Time.time >= _sickUntil)
            {
                _sickUntil = -1f;
                _nextPukeAt = -1f;
                return;
            }
            // The first puke comes 4 to 7 seconds after sickness starts, and later ones every 10
            // to 20 seconds. With 45 seconds of sickness that gives about two to four pukes, for
            // example at 5, 20 and 37 seconds.
            if (_nextPukeAt > 0f && Time.time >= _nextPukeAt)
            {
                // The next time is set before the avatar check, so a missing avatar only skips
                // this puke and does not retry it every frame.
                _nextPukeAt = Time.time + UnityEngine.Random.Range(10f, 20f);
                var avatar = PlayerAvatar.instance;
                if (avatar == null) return;
                PlayPuke(avatar);
                // Only the ViewID is sent, as an int, and OnEvent accepts only an int payload.
                // Receivers = Others stops the sender from playing the effect twice, since it has
                // already played it locally above.
                if (SemiFunc.IsMultiplayer() && avatar.photonView != null)
                    PhotonNetwork.RaiseEvent(PukeEventCode, avatar.photonView.ViewID,
                        new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                        SendOptions.SendReliable);
            }
        }

        private static void OnEvent(EventData data)
        {
            // Payloads of any other type are ignored. The config check lets each client turn off
            // the remote effects on its own.
            if (data.Code != PukeEventCode || !(data.CustomData is int viewId) || _instance == null) return;
            if (Plugin.FleshSicknessEffect != null && !Plugin.FleshSicknessEffect.Value) return;
            var view = PhotonView.Find(viewId);
            var avatar = view != null ? view.GetComponent<PlayerAvatar>() : null;
            if (avatar != null) _instance.PlayPuke(avatar);
        }

        private void PlayPuke(PlayerAvatar avatar)
        {
            var template = GetPukeTemplate();
            if (template == null) return;
            Transform mouth = null;
            // For the local player the effect is attached to the camera so the player can see it.
            // For remote players it is attached to the head look-at transform, or to the visuals
            // root when there is no head transform.
            if (avatar == PlayerAvatar.instance && avatar.localCamera != null)
                mouth = avatar.localCamera.transform;
            else if (avatar.playerAvatarVisuals != null)
                mouth = avatar.playerAvatarVisuals.headLookAtTransform ?? avatar.playerAvatarVisuals.transform;
            if (mouth == null) return;

            var go = Instantiate(template, mouth);
            go.SetActive(true);
            var puke = go.GetComponentInChildren<SemiPuke>(true);
            // A clone with no SemiPuke component is destroyed at once so it does not stay in the
            // scene.
            if (puke == null) { Destroy(go); return; }
            StartCoroutine(PukeRoutine(go, puke, mouth));
        }

        private static IEnumerator PukeRoutine(GameObject effect, SemiPuke puke, Transform mouth)
        {
            var timer = 0f;
            // The effect is moved each frame, 0.3 units forward and 0.2 units down from the mouth
            // transform, for 3 seconds. The loop stops early if the effect or the mouth is
            // destroyed. The extra 2 seconds before Destroy let the particles that were already
            // emitted fade out.
            while (timer < PukeDuration && effect != null && mouth != null)
            {
                var pos = mouth.position + mouth.forward * 0.3f - mouth.up * 0.2f;
                puke.PukeActive(pos, mouth.rotation);
                timer += Time.deltaTime;
                yield return null;
            }
            if (effect != null) Destroy(effect, 2f);
        }

        private static GameObject GetPukeTemplate()
        {
            // The first match is cached. A template with an invalid scene is a loaded asset, not a
            // live scene object, so cloning it does not disturb anything already in the level.
            if (_pukeTemplate != null) return _pukeTemplate;
            foreach (var existing in Resources.FindObjectsOfTypeAll<SemiPuke>())
            {
                if (existing == null || existing.gameObject.scene.IsValid()) continue;
                var particles = existing.BaseParticlesTransform;
                if (particles != null && !particles.IsChildOf(existing.transform)) continue; // nunca clona o shared
                _pukeTemplate = existing.gameObject;
                Plugin.Log.LogInfo("Rotten Flesh: puke effect template found: " + _pukeTemplate.name);
                return _pukeTemplate;
            }
            // The warning is written only once, even though this lookup runs again for every puke
            // while no template exists.
            if (!_templateMissingLogged)
            {
                _templateMissingLogged = true;
                Plugin.Log.LogWarning("Rotten Flesh: no SemiPuke template found; sickness has no visual effect.");
            }
            return null;
        }
    }

    // ---------------------------------------------------------------------------
    // COMPAT BRIDGES FOR PRE-REPOLIB-4 API CALLS
    // ---------------------------------------------------------------------------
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
            if (enemyNavMeshAgent == null) return;

            try
            {
                var agentType = enemyNavMeshAgent.GetType();

                // Try a Warp(Vector3) method on the object itself first.
                var directWarp = agentType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == "Warp"
                        && m.GetParameters().Length == 1
                        && m.GetParameters()[0].ParameterType == typeof(Vector3));
                if (directWarp != null)
                {
                    directWarp.Invoke(enemyNavMeshAgent, new object[] { position });
                    return;
                }

                // Otherwise forward to an inner UnityEngine.AI.NavMeshAgent field.
                for (var type = agentType; type != null; type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        var fieldType = field.FieldType ?? typeof(void);
                        if (fieldType.FullName != "UnityEngine.AI.NavMeshAgent")
                            continue;

                        var nav = field.GetValue(enemyNavMeshAgent);
                        if (nav == null) continue;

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
                if (component != null)
                    component.transform.position = position;
            }
            catch (Exception ex)
            {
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
            if (physGrabber == null) return;

            try
            {
                // The eat context is tried first because the coroutine closure points at the flesh
                // item itself. The grabber's fields are only a guess based on member names. A
                // result of 0 or less means no ID was found.
                var heldPhotonViewId = TryResolvePhotonViewIdFromEatContext(coroutineContext);
                if (heldPhotonViewId <= 0)
                    heldPhotonViewId = TryResolveGrabbedPhotonViewId(physGrabber);

                if (heldPhotonViewId <= 0)
                {
                    Plugin.Log?.LogWarning("Rotten Flesh ReleaseObject bridge: could not resolve held item PhotonView ID.");
                    return;
                }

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
                Plugin.Log?.LogInfo("Rotten Flesh: legacy PhysGrabber.ReleaseObject(float) adapted to ReleaseObject(viewID=" + heldPhotonViewId + ", force=" + force + ").");
            }
            catch (TargetInvocationException ex)
            {
                Plugin.Log?.LogError("Rotten Flesh ReleaseObject bridge failed: " + (ex.InnerException ?? ex));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("Rotten Flesh ReleaseObject bridge failed: " + ex);
            }
        }

        private static int TryResolvePhotonViewIdFromEatContext(object coroutineContext)
        {
            if (coroutineContext == null) return -1;

            try
            {
                var root = coroutineContext;
                var rootType = root.GetType();

                // A compiler-generated closure may contain <>4__this pointing at the Rotten Flesh instance.
                var displayThis = rootType.GetField("<>4__this", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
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

        private static int TryResolveGrabbedPhotonViewId(object physGrabber)
        {
            if (physGrabber == null) return -1;

            try
            {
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
                    var viewId = ReadViewId(value);
                    if (viewId > 0) return viewId;
                }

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

                var component = value as Component;
                var gameObject = value as GameObject;
                if (component != null) gameObject = component.gameObject;

                if (gameObject != null)
                {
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
                    if (result != null) return Convert.ToInt32(result);
                }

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
