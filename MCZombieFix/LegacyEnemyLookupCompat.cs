/*
 * Redirects REPOLib's static Enemies.GetEnemyByName(string) to an MCZombie EnemySetup when the
 * requested name looks like a zombie, using a Harmony prefix that is found and attached by
 * reflection. Install runs once with a live Harmony instance. From then on, each lookup passes
 * through GetEnemyByNamePrefix, which prefers EnemyRegistration.LastMCZombieSetup and otherwise
 * scans REPOLib's enemy lists through TryFindModernMCZombieSetup and ResolveEnemySetup. When
 * neither source yields a setup, REPOLib's own method runs unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MCZombieFix;

internal static class LegacyEnemyLookupCompat
{
    internal static void Install(Harmony harmony)
    {
        try
        {
            // The REPOLib assembly is matched by simple name, ignoring case. If it or the type is
            // absent, enemies stays null and the check below logs a warning instead of throwing.
            Type? enemies = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "REPOLib", StringComparison.OrdinalIgnoreCase))
                ?.GetType("REPOLib.Modules.Enemies", throwOnError: false);

            // Harmony binds the prefix's name argument by parameter name, so only the public
            // static overload taking exactly one string is targeted.
            MethodInfo? target = enemies?.GetMethod(
                "GetEnemyByName",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(string) },
                null);

            MethodInfo? prefix = typeof(LegacyEnemyLookupCompat).GetMethod(
                nameof(GetEnemyByNamePrefix),
                BindingFlags.NonPublic | BindingFlags.Static);

            if (target is null || prefix is null)
            {
                Plugin.Log.LogWarning("MCZombie legacy GetEnemyByName bridge could not be installed.");
                return;
            }

            harmony.Patch(target, prefix: new HarmonyMethod(prefix));
            Plugin.Log.LogInfo("MCZombie legacy GetEnemyByName bridge installed.");
        }
        catch (Exception ex)
        {
            // Reflection and patching errors are logged and swallowed, so a failed install doesn't
            // propagate to the caller.
            Plugin.Log.LogWarning("MCZombie legacy GetEnemyByName bridge failed: " + ex);
        }
    }

    /// <summary>
    /// Harmony prefix: returning true lets REPOLib's lookup run, while returning false skips it and
    /// makes __result the return value. Matching is a case-insensitive substring test, so
    /// 'mczombie' and 'ZombieBoss' are redirected and 'Huntsman' passes through.
    /// </summary>
    private static bool GetEnemyByNamePrefix(string name, ref EnemySetup? __result)
    {
        if (string.IsNullOrEmpty(name))
        {
            return true;
        }

        if (name.IndexOf("Zombie", StringComparison.OrdinalIgnoreCase) < 0 &&
            name.IndexOf("MCZombie", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return true; // preserve original REPOLib behavior for unrelated names
        }

        // The setup cached by EnemyRegistration wins. If that value is absent or isn't an
        // EnemySetup, the as-cast gives null and REPOLib's registered lists are searched instead.
        EnemySetup? legacyResult = EnemyRegistration.LastMCZombieSetup as EnemySetup;
        if (legacyResult == null)
        {
            legacyResult = TryFindModernMCZombieSetup();
        }

        if (legacyResult == null)
        {
            return true;
        }

        __result = legacyResult;
        Plugin.Log.LogInfo($"MCZombie legacy GetEnemyByName redirected to modern EnemySetup | requested='{name}'.");
        return false;
    }

    private static EnemySetup? TryFindModernMCZombieSetup()
    {
        try
        {
            Type? enemies = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "REPOLib", StringComparison.OrdinalIgnoreCase))
                ?.GetType("REPOLib.Modules.Enemies", throwOnError: false);

            if (enemies is null)
            {
                return null;
            }

            // The two property names are tried in order. The first zombie-named setup in either
            // list is returned.
            string[] propertyNames = { "AllEnemies", "RegisteredEnemies" };
            foreach (string propertyName in propertyNames)
            {
                // A missing property, or a value that isn't IEnumerable, moves on to the next
                // name.
                if (enemies.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Static)?.GetValue(null) is not IEnumerable values)
                {
                    continue;
                }

                foreach (object? value in values)
                {
                    EnemySetup? setup = ResolveEnemySetup(value);
                    if (setup == null)
                    {
                        continue;
                    }

                    string setupName = setup.name ?? string.Empty;
                    if (setupName.IndexOf("Zombie", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        setupName.IndexOf("MCZombie", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return setup;
                    }
                }
            }
        }
        catch
        {
            // Returning null keeps upstream REPOLib lookup as a fallback.
        }

        return null;
    }

    /// <summary>
    /// Accepts an EnemySetup directly, or a wrapper exposing one through a field or property with a
    /// listed name. For each name the field is checked before the property, and the first non-null
    /// EnemySetup wins. Returns null otherwise.
    /// </summary>
    private static EnemySetup? ResolveEnemySetup(object? value)
    {
        if (value is null)
        {
            return null;
        }

        if (value is EnemySetup direct && direct != null)
        {
            return direct;
        }

        Type type = value.GetType();
        string[] names = { "_setup", "setup", "Setup", "enemySetup", "EnemySetup" };
        foreach (string name in names)
        {
            try
            {
                object? fieldValue = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(value);
                if (fieldValue is EnemySetup fieldSetup && fieldSetup != null)
                {
                    return fieldSetup;
                }

                PropertyInfo? prop = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Indexed properties are skipped because GetValue without index arguments would
                // throw for them.
                if (prop is not null && prop.GetIndexParameters().Length == 0)
                {
                    object? propertyValue = prop.GetValue(value);
                    if (propertyValue is EnemySetup propertySetup && propertySetup != null)
                    {
                        return propertySetup;
                    }
                }
            }
            catch
            {
                // Continue with the next common member name.
            }
        }

        return null;
    }
}
