/*
 * Runs in place of MCZombieMod's Awake: Prefix always returns false, so as a Harmony prefix the
 * original body is skipped. It sets the static Instance, builds and stores an MCZombieConfig, and
 * loads the mod's asset bundle. It then registers each EnemySetup in the bundle, passes the bundle
 * to NetworkPrefabCompat, fixes audio mixer groups, supplies a Harmony instance and invokes the
 * mod's Patch method. The order matters: _assetBundle is read only after LoadAssetBundle, and the
 * Harmony member is set before Patch runs. An exception in any step is logged and ends the
 * remaining steps.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MCZombieFix;

internal static class MCZombieAwakeCompat
{
    internal static bool Prefix(object __instance)
    {
        // A null instance is logged and still returns false, skipping the original.
        if (__instance == null)
        {
            Plugin.Log.LogError("MCZombie Awake prefix received null instance.");
            return false;
        }

        try
        {
            Type mcType = __instance.GetType();

            Plugin.Log.LogInfo("Running clean MCZombieMod.Awake compatibility path.");

            // Instance is published before any of the mod's own methods are invoked below.
            SetStaticMember(mcType, "Instance", __instance);
            SetupMCZombieConfig(__instance, mcType);

            DetachTransform(__instance);

            // LoadAssetBundle is required, so a missing method throws MissingMethodException here.
            // If it leaves _assetBundle null, the next two steps throw.
            InvokeNoArgs(__instance, mcType, "LoadAssetBundle");
            RegisterEnemiesFromLoadedBundle(__instance, mcType);
            NetworkPrefabCompat.CacheAndRegisterFromMCZombieBundle(GetAssetBundle(__instance, mcType));

            InvokeNoArgs(__instance, mcType, "FixAllPrefabAudioMixerGroups", true);

            // Patch takes no arguments, so the Harmony instance it may use is supplied through the
            // member set just before it.
            SetupOriginalHarmony(__instance, mcType);
            InvokeNoArgs(__instance, mcType, "Patch", true);

            Plugin.Log.LogInfo("MCZombieMod initialized through MCZombieFix 1.1.0.");
            return false;
        }
        catch (Exception ex)
        {
            // Unwrap strips the TargetInvocationException layers added by reflective calls so the
            // log shows the mod's own exception. Any steps after the failing one are left undone.
            Plugin.Log.LogError("MCZombie compatible Awake failed: " + Unwrap(ex));
            return false;
        }
    }

    /// <summary>
    /// Looks for MCZombieConfig in the plugin's own assembly and builds one with the first
    /// constructor that succeeds, trying those with fewer parameters first. The result is then
    /// stored on the plugin. A missing type, no usable constructor or no storage member only
    /// produces warnings.
    /// </summary>
    private static void SetupMCZombieConfig(object instance, Type mcType)
    {
        Type? configType = mcType.Assembly.GetType("MCZombieMod.MCZombieConfig", throwOnError: false);
        if (configType == null)
        {
            Plugin.Log.LogWarning("MCZombieConfig type not found.");
            return;
        }

        object? configFile = FindBepInExConfigFile(instance, mcType);

        ConstructorInfo[] ctors = configType.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        Plugin.Log.LogInfo(
            "MCZombieConfig constructors: " +
            string.Join(" | ", ctors.Select(DescribeConstructor).ToArray()));

        object? mcConfig = null;

        // Example: given .ctor() and .ctor(ConfigFile), the parameterless one is tried first. If
        // it throws, the failure is logged and .ctor(ConfigFile) is tried with the plugin's
        // ConfigFile.
        foreach (ConstructorInfo ctor in ctors.OrderBy(c => c.GetParameters().Length))
        {
            object?[]? args = BuildConstructorArguments(ctor.GetParameters(), instance, configFile);

            // A null argument array means a value-type parameter couldn't be created, so this
            // constructor is skipped.
            if (args == null)
            {
                continue;
            }

            try
            {
                mcConfig = ctor.Invoke(args);
                if (mcConfig != null)
                {
                    break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("MCZombieConfig constructor failed: " +
                    DescribeConstructor(ctor) + " | " + Unwrap(ex).Message);
            }
        }

        if (mcConfig == null)
        {
            // Last-resort fallback: create the config object without running a constructor.
            try
            {
                // GetUninitializedObject allocates the object with every field at its default,
                // without running a constructor or field initializers.
                mcConfig = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(configType);
                Plugin.Log.LogWarning("MCZombieConfig created without constructor as fallback.");
            }
            catch
            {
                mcConfig = null;
            }
        }

        if (mcConfig == null)
        {
            Plugin.Log.LogWarning("Could not construct MCZombieConfig.");
            return;
        }

        if (AssignMCZombieConfig(instance.GetType(), instance, configType, mcConfig))
        {
            Plugin.Log.LogInfo("MCZombieConfig initialized and assigned.");
        }
        else
        {
            Plugin.Log.LogWarning("MCZombieConfig object created but no compatible storage member was found.");
        }
    }

    /// <summary>
    /// Stores the config at the first match in this order: a static field named Config, then a
    /// writable static property named Config. After those come any static field, writable static
    /// property, instance field or writable instance property whose type can hold the config, each
    /// group in the order reflection returns them. If none fits, the plugin's fields and properties
    /// are logged and false is returned.
    /// </summary>
    private static bool AssignMCZombieConfig(Type pluginType, object instance, Type configType, object mcConfig)
    {
        BindingFlags staticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        BindingFlags instanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // 1. Exact static field named Config.
        FieldInfo? field = pluginType.GetField("Config", staticFlags);
        // IsAssignableFrom also accepts a field typed as a base class or interface of the config.
        if (field != null && field.FieldType.IsAssignableFrom(configType))
        {
            field.SetValue(null, mcConfig);
            Plugin.Log.LogInfo("MCZombieConfig assigned to static field: " + pluginType.FullName + "." + field.Name);
            return true;
        }

        // 2. Exact static property named Config.
        PropertyInfo? property = pluginType.GetProperty("Config", staticFlags);
        if (property != null && property.CanWrite && property.PropertyType.IsAssignableFrom(configType))
        {
            property.SetValue(null, mcConfig, null);
            Plugin.Log.LogInfo("MCZombieConfig assigned to static property: " + pluginType.FullName + "." + property.Name);
            return true;
        }

        // 3. Any static field with a compatible type.
        foreach (FieldInfo candidate in pluginType.GetFields(staticFlags))
        {
            if (candidate.FieldType == configType || candidate.FieldType.IsAssignableFrom(configType))
            {
                candidate.SetValue(null, mcConfig);
                Plugin.Log.LogInfo("MCZombieConfig assigned by type to static field: " + pluginType.FullName + "." + candidate.Name);
                return true;
            }
        }

        // 4. Any writable static property with a compatible type.
        foreach (PropertyInfo candidate in pluginType.GetProperties(staticFlags))
        {
            if (!candidate.CanWrite) continue;
            if (candidate.PropertyType == configType || candidate.PropertyType.IsAssignableFrom(configType))
            {
                candidate.SetValue(null, mcConfig, null);
                Plugin.Log.LogInfo("MCZombieConfig assigned by type to static property: " + pluginType.FullName + "." + candidate.Name);
                return true;
            }
        }

        // 5. Instance fallbacks.
        foreach (FieldInfo candidate in pluginType.GetFields(instanceFlags))
        {
            if (candidate.FieldType == configType || candidate.FieldType.IsAssignableFrom(configType))
            {
                candidate.SetValue(instance, mcConfig);
                Plugin.Log.LogInfo("MCZombieConfig assigned by type to instance field: " + pluginType.FullName + "." + candidate.Name);
                return true;
            }
        }

        foreach (PropertyInfo candidate in pluginType.GetProperties(instanceFlags))
        {
            if (!candidate.CanWrite) continue;
            if (candidate.PropertyType == configType || candidate.PropertyType.IsAssignableFrom(configType))
            {
                candidate.SetValue(instance, mcConfig, null);
                Plugin.Log.LogInfo("MCZombieConfig assigned by type to instance property: " + pluginType.FullName + "." + candidate.Name);
                return true;
            }
        }

        string fieldNames = string.Join(" | ", pluginType.GetFields(staticFlags | BindingFlags.Instance).Select(f => (f.IsStatic ? "static " : "instance ") + f.FieldType.FullName + " " + f.Name).ToArray());
        string propertyNames = string.Join(" | ", pluginType.GetProperties(staticFlags | BindingFlags.Instance).Select(p => p.PropertyType.FullName + " " + p.Name + " [write=" + p.CanWrite + "]").ToArray());

        Plugin.Log.LogWarning("MCZombie storage diagnostics | fields: " + fieldNames);
        Plugin.Log.LogWarning("MCZombie storage diagnostics | properties: " + propertyNames);

        return false;
    }

    /// <summary>
    /// Walks the plugin type and its base types, reading each level's own instance Config property.
    /// It returns the first non-null value whose declared type is a BepInEx ConfigFile. Static
    /// members named Config aren't considered here, and getter exceptions are ignored while the
    /// search continues up the chain.
    /// </summary>
    private static object? FindBepInExConfigFile(object instance, Type type)
    {
        for (Type? current = type; current != null; current = current.BaseType)
        {
            PropertyInfo? configProperty = current.GetProperty(
                "Config",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);

            if (configProperty != null &&
                typeof(ConfigFile).IsAssignableFrom(configProperty.PropertyType))
            {
                try
                {
                    object? value = configProperty.GetValue(instance, null);
                    if (value != null)
                    {
                        Plugin.Log.LogInfo("BepInEx ConfigFile resolved from " + current.FullName + ".Config.");
                        return value;
                    }
                }
                catch
                {
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Fills each parameter in this order of preference: the ConfigFile, the plugin instance,
    /// Plugin.Log for a ManualLogSource, the declared default, a default-constructed value type,
    /// otherwise null. Example: (ConfigFile cfg, int count, string label) gives [configFile, 0,
    /// null]. Returns null only when a value type can't be created, which tells the caller to skip
    /// that constructor.
    /// </summary>
    private static object?[]? BuildConstructorArguments(
        ParameterInfo[] parameters,
        object mcZombiePlugin,
        object? configFile)
    {
        object?[] args = new object?[parameters.Length];

        for (int i = 0; i < parameters.Length; i++)
        {
            ParameterInfo p = parameters[i];
            Type paramType = p.ParameterType;

            if (configFile != null && paramType.IsInstanceOfType(configFile))
            {
                args[i] = configFile;
                continue;
            }

            if (paramType.IsInstanceOfType(mcZombiePlugin))
            {
                args[i] = mcZombiePlugin;
                continue;
            }

            if (typeof(ManualLogSource).IsAssignableFrom(paramType))
            {
                args[i] = Plugin.Log;
                continue;
            }

            if (p.HasDefaultValue)
            {
                args[i] = p.DefaultValue;
                continue;
            }

            if (paramType.IsValueType)
            {
                try
                {
                    args[i] = Activator.CreateInstance(paramType);
                    continue;
                }
                catch
                {
                    return null;
                }
            }

            // Reference unknown to this constructor: pass null.
            args[i] = null;
        }

        return args;
    }

    private static string DescribeConstructor(ConstructorInfo ctor)
    {
        return ".ctor(" +
            string.Join(", ", ctor.GetParameters()
                .Select(p => p.ParameterType.FullName + " " + p.Name)
                .ToArray())
            + ")";
    }

    /// <summary>
    /// Throws when the _assetBundle field is missing or null, so both callers stop rather than work
    /// without a bundle.
    /// </summary>
    private static object GetAssetBundle(object instance, Type pluginType)
    {
        FieldInfo? bundleField = pluginType.GetField(
            "_assetBundle",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        object? bundle = bundleField?.GetValue(instance);
        if (bundle == null)
        {
            throw new InvalidOperationException("MCZombie _assetBundle is null after LoadAssetBundle().");
        }

        return bundle;
    }

    /// <summary>
    /// Calls the bundle's generic LoadAllAssets&lt;T&gt;() with the runtime EnemySetup type and
    /// passes each non-null asset to EnemyRegistration.RegisterEnemy. A missing type or method, or
    /// an empty result, throws into Prefix's catch.
    /// </summary>
    private static void RegisterEnemiesFromLoadedBundle(object instance, Type pluginType)
    {
        object assetBundle = GetAssetBundle(instance, pluginType);
        Type? setupType = FindLoadedType("EnemySetup");

        if (setupType == null)
        {
            throw new MissingMemberException("EnemySetup game type not found.");
        }

        MethodInfo? loadAll = assetBundle.GetType()
            .GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .FirstOrDefault(m => m.Name == "LoadAllAssets" &&
                                 m.IsGenericMethodDefinition &&
                                 m.GetParameters().Length == 0);

        if (loadAll == null)
        {
            throw new MissingMethodException("AssetBundle.LoadAllAssets<T>() not found.");
        }

        Array? setups = loadAll.MakeGenericMethod(setupType).Invoke(assetBundle, null) as Array;

        if (setups == null || setups.Length == 0)
        {
            throw new InvalidOperationException("No EnemySetup found in MCZombie asset bundle.");
        }

        int registered = 0;
        foreach (object? raw in setups)
        {
            if (raw == null) continue;

            EnemyRegistration.RegisterEnemy(raw);
            registered++;
        }

        Plugin.Log.LogInfo("MCZombie EnemySetup assets processed: " + registered);
    }

    /// <summary>
    /// Sets transform.parent to null through reflection. If there is no transform property, or it
    /// returns null, nothing happens.
    /// </summary>
    private static void DetachTransform(object instance)
    {
        object? transform = instance.GetType()
            .GetProperty("transform", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            ?.GetValue(instance, null);

        transform?.GetType()
            .GetProperty("parent", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            ?.SetValue(transform, null, null);
    }

    /// <summary>
    /// The mod gets its own Harmony instance under a distinct ID. SetMember assigns it only to a
    /// member named Harmony whose type accepts it.
    /// </summary>
    private static void SetupOriginalHarmony(object instance, Type pluginType)
    {
        Harmony original = new Harmony("MCZombieMod.compat.original");
        if (!SetMember(instance, pluginType, "Harmony", original))
        {
            Plugin.Log.LogWarning("MCZombie Harmony member not found; Patch() will still be attempted.");
        }
    }

    /// <summary>
    /// Looks up a parameterless instance method, public or not. When optional, a missing method
    /// only warns; otherwise MissingMethodException is thrown. Exceptions raised inside the method
    /// arrive wrapped in TargetInvocationException.
    /// </summary>
    private static void InvokeNoArgs(object instance, Type type, string methodName, bool optional = false)
    {
        MethodInfo? method = type.GetMethod(
            methodName,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null,
            Type.EmptyTypes,
            null);

        if (method == null)
        {
            if (optional)
            {
                Plugin.Log.LogWarning(methodName + "() not found; skipped.");
                return;
            }

            throw new MissingMethodException(type.FullName, methodName);
        }

        method.Invoke(instance, null);
    }

    /// <summary>
    /// Tries an instance field, then a writable instance property, with the given name. It assigns
    /// only when the member's type accepts the value and returns false if neither member does.
    /// </summary>
    private static bool SetMember(object instance, Type type, string name, object value)
    {
        FieldInfo? field = type.GetField(
            name,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        if (field != null && (value == null || field.FieldType.IsInstanceOfType(value)))
        {
            field.SetValue(instance, value);
            return true;
        }

        PropertyInfo? prop = type.GetProperty(
            name,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        if (prop != null && prop.CanWrite && (value == null || prop.PropertyType.IsInstanceOfType(value)))
        {
            prop.SetValue(instance, value, null);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Unlike SetMember, the member's type isn't checked first. A mismatched value makes SetValue
    /// throw, and Prefix's catch reports it.
    /// </summary>
    private static bool SetStaticMember(Type type, string name, object value)
    {
        FieldInfo? field = type.GetField(
            name,
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        if (field != null)
        {
            field.SetValue(null, value);
            return true;
        }

        PropertyInfo? prop = type.GetProperty(
            name,
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        if (prop != null && prop.CanWrite)
        {
            prop.SetValue(null, value, null);
            return true;
        }

        return false;
    }

    /// <summary>
    /// The first pass resolves a simple name only when it is also the full name, as for a type in
    /// the global namespace. The scan below covers namespaced types.
    /// </summary>
    private static Type? FindLoadedType(string simpleOrFullName)
    {
        // An exact full-name match in any loaded assembly is tried first, then the first type whose
        // simple name matches in any loaded assembly.
        Type? direct = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(simpleOrFullName, throwOnError: false)).FirstOrDefault(t => t != null);
        if (direct != null) return direct;

        foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                // GetTypes can throw when some types in an assembly fail to load. The empty catch
                // skips such assemblies.
                Type? found = asm.GetTypes()
                    .FirstOrDefault(t => t.Name == simpleOrFullName);

                if (found != null) return found;
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Example: TargetInvocationException wrapping TargetInvocationException wrapping
    /// NullReferenceException unwraps to the NullReferenceException. Any other exception is
    /// returned as is.
    /// </summary>
    private static Exception Unwrap(Exception ex)
    {
        while (ex is TargetInvocationException && ex.InnerException != null)
        {
            ex = ex.InnerException;
        }

        return ex;
    }
}
