/*
 * Registers a given enemy setup with REPOLib entirely by reflection, so the code has no
 * compile-time reference to REPOLib or UnityEngine. It finds the REPOLib assembly and creates an
 * EnemyContent ScriptableObject. It fills that object's private _setup field with the setup, and
 * its _spawnObjects field with the loaded GameObject assets whose names contain "Enemy -
 * MCZombie". Then it invokes the static Enemies.RegisterEnemy overload that takes that content
 * type. A null setup returns quietly, and every other missing type, field, method or prefab
 * throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MCZombieFix
{
    internal static class EnemyRegistration
    {
        /// <summary>
        /// Assigned before any step that can throw, so it keeps the last non-null setup even when
        /// the registration then fails.
        /// </summary>
        internal static object LastMCZombieSetup { get; private set; }

        internal static void RegisterEnemy(object setup)
        {
            // Only this case returns without an exception, and it also leaves LastMCZombieSetup
            // unchanged.
            if (setup == null) return;
            LastMCZombieSetup = setup;

            // The first loaded assembly whose simple name matches, ignoring case, is used.
            var repoLib = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "REPOLib", StringComparison.OrdinalIgnoreCase));
            if (repoLib == null) throw new InvalidOperationException("REPOLib assembly not loaded.");

            var contentType = repoLib.GetType("REPOLib.Objects.Sdk.EnemyContent", false);
            var modulesType = repoLib.GetType("REPOLib.Modules.Enemies", false);
            if (contentType == null || modulesType == null)
                throw new MissingMemberException("REPOLib 4 EnemyContent/Enemies type not found.");

            // CreateScriptableObject gives null when ScriptableObject or its CreateInstance(Type)
            // cannot be found; this line turns that into an exception.
            var content = CreateScriptableObject(contentType);
            if (content == null) throw new InvalidOperationException("Could not create EnemyContent.");

            var setupField = contentType.GetField("_setup", BindingFlags.Instance | BindingFlags.NonPublic);
            var spawnField = contentType.GetField("_spawnObjects", BindingFlags.Instance | BindingFlags.NonPublic);
            if (setupField == null || spawnField == null)
                throw new MissingFieldException("EnemyContent._setup/_spawnObjects not found.");

            // Prefabs are gathered before any field is written, so an empty result throws while
            // content is still blank.
            var prefabs = FindMCZombiePrefabs();
            if (prefabs.Count == 0) throw new InvalidOperationException("Prefab 'Enemy - MCZombie' not found.");

            setupField.SetValue(content, setup);
            // AssignSpawnObjects can still throw here, which leaves content with _setup filled but
            // never registered.
            AssignSpawnObjects(spawnField, content, prefabs);

            // The parameter type must equal contentType exactly, so an overload taking a base type
            // of EnemyContent is not matched.
            var register = modulesType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "RegisterEnemy"
                                     && m.GetParameters().Length == 1
                                     && m.GetParameters()[0].ParameterType == contentType);
            if (register == null) throw new MissingMethodException("REPOLib Enemies.RegisterEnemy(EnemyContent) not found.");

            register.Invoke(null, new[] { content });
            Plugin.Log.LogInfo("MCZombie registered through REPOLib 4.");
        }

        /// <summary>
        /// Looks up ScriptableObject by its full name in any loaded assembly and calls its static
        /// CreateInstance(Type); it returns null rather than throwing if either piece is missing.
        /// </summary>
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

        /// <summary>
        /// Scans every loaded asset bundle and collects each GameObject asset whose name contains
        /// the marker, ignoring case, so "enemy - mczombie (2)" also matches. A missing Unity type
        /// or method gives an empty list instead of an exception.
        /// </summary>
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

            // LoadAllAssets<T>() is closed over the runtime GameObject type, so each bundle
            // returns only its GameObject assets.
            var loadAll = loadAllGeneric.MakeGenericMethod(gameObjectType);
            var nameProperty = gameObjectType.GetProperty(
                "name",
                BindingFlags.Public | BindingFlags.Instance);

            foreach (var bundle in bundles)
            {
                if (bundle == null) continue;

                Array loadedAssets;
                // A bundle whose load throws is skipped, so one failing bundle does not end the
                // scan.
                try { loadedAssets = loadAll.Invoke(bundle, null) as Array; }
                catch { continue; }
                if (loadedAssets == null) continue;

                foreach (var asset in loadedAssets)
                {
                    if (asset == null) continue;
                    // Without a name property every name is empty, and no asset matches.
                    var assetName = nameProperty?.GetValue(asset, null) as string ?? string.Empty;
                    if (assetName.IndexOf("Enemy - MCZombie", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    // Drops an asset object that is already in the list.
                    if (!result.Contains(asset)) result.Add(asset);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a new list of the field's own List&lt;T&gt; type, keeps only prefabs that are
        /// instances of T, and replaces the field's value with it. It throws if the field is not a
        /// List&lt;&gt; or if no prefab fits T.
        /// </summary>
        private static void AssignSpawnObjects(FieldInfo field, object target, List<object> prefabs)
        {
            var fieldType = field.FieldType;
            if (!fieldType.IsGenericType || fieldType.GetGenericTypeDefinition() != typeof(List<>))
                throw new InvalidOperationException("Unsupported _spawnObjects type: " + fieldType.FullName);

            var itemType = fieldType.GetGenericArguments()[0];
            var list = (IList)Activator.CreateInstance(fieldType);
            foreach (var prefab in prefabs)
            {
                if (prefab == null || !itemType.IsInstanceOfType(prefab)) continue;
                list.Add(prefab);
            }
            if (list.Count == 0)
                throw new InvalidOperationException("No MCZombie prefab compatible with _spawnObjects.");

            field.SetValue(target, list);
        }

        /// <summary>
        /// Searches the assemblies in the order the AppDomain returns them and gives the first type
        /// with that full name, or null if none has it.
        /// </summary>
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
}
