/*
 * Sets up a BepInEx plugin: Awake binds two config switches, creates one Harmony instance, patches
 * two methods in other mods found by reflection, passes the same instance to three more installers
 * and starts a coroutine. Each reflective patch looks up its target by assembly name among
 * assemblies already loaded. When the target is missing, the patch is skipped with a logged
 * warning or error instead of failing the plugin.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MCZombieFix
{
    internal static class PaintedUtilsCompat
    {
        /// <summary>
        /// Used as a Harmony prefix; returning false makes Harmony skip the original method, so the
        /// patched method's body never runs.
        /// </summary>
        internal static bool SkipLegacyPatchAll()
        {
            Plugin.Log.LogInfo("Skipped PaintedUtils legacy Harmony PatchAll incompatible with REPOLib 4.");
            return false;
        }
    }

    [BepInPlugin("000.SelteVik.MCZombieFix", "MCZombie Fix", "1.1.0")]
    [BepInDependency("Zehs.REPOLib", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so other classes in the plugin can log here; it stays null until Awake assigns
        /// it.
        /// </summary>
        internal static new BepInEx.Logging.ManualLogSource Log;
        private Harmony _harmony;
        /// <summary>
        /// Config.Bind returns the value already in the config file if the key exists, otherwise it
        /// creates the entry with the default true.
        /// </summary>
        internal static ConfigEntry<bool> GuaranteeMinecraftZombie;
        internal static ConfigEntry<bool> FleshSicknessEffect;

        private void Awake()
        {
            Log = Logger;
            Logger.LogInfo("MCZombieFix 1.1.0 loaded.");

            GuaranteeMinecraftZombie = Config.Bind(
                "MCZombie Compatibility",
                "Guarantee Zombie On Minecraft Maps",
                true,
                "Guarantees one MCZombie on Minecraft Village, Cave and Stronghold by replacing one active enemy of the same difficulty tier.");

            FleshSicknessEffect = Config.Bind(
                "Rotten Flesh",
                "Sickness Effect",
                true,
                "After eating Rotten Flesh the player gets sick for a while and pukes a few times (game's own puke effect, visible to everyone).");

            // This single instance owns every patch applied from here, including those installed
            // by the helper classes below.
            _harmony = new Harmony("000.SelteVik.MCZombieFix.runtime");

            // A prefix only affects calls made after it is installed, so this guard has effect
            // only if PaintedUtils has not yet called Patch.
            InstallPaintedUtilsPatchGuard();

            InstallMCZombieAwakePatch();
            LegacyEnemyLookupCompat.Install(_harmony);
            FleshSickness.Install(_harmony, gameObject);
            ZombieGrabFix.Install(_harmony);

            // The coroutine starts whatever the setting is; the check below only decides whether
            // to log.
            StartCoroutine(MinecraftSpawnGuarantee.Loop());

            if (GuaranteeMinecraftZombie.Value)
            {
                Logger.LogInfo("MCZombie Minecraft quota replacement active.");
            }
        }

        private void InstallPaintedUtilsPatchGuard()
        {
            try
            {
                // Only assemblies already in the AppDomain are searched, ignoring case, and there
                // is no retry if PaintedUtils loads later.
                Assembly paintedUtils = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a =>
                    string.Equals(a.GetName().Name, "PaintedUtils", StringComparison.OrdinalIgnoreCase));
                if (paintedUtils == null)
                {
                    Logger.LogWarning("PaintedUtils assembly not loaded yet.");
                    return;
                }

                // Passing false makes GetType return null rather than throw when the type is
                // absent.
                var type = paintedUtils.GetType("PaintedUtils.PaintedUtils", false);
                if (type == null)
                {
                    Logger.LogWarning("PaintedUtils.PaintedUtils type not found.");
                    return;
                }

                MethodInfo target = AccessTools.Method(type, "Patch");
                if (target == null)
                {
                    Logger.LogWarning("PaintedUtils.Patch() not found.");
                    return;
                }

                MethodInfo skip = AccessTools.Method(typeof(PaintedUtilsCompat), nameof(PaintedUtilsCompat.SkipLegacyPatchAll));
                _harmony.Patch(target, prefix: new HarmonyMethod(skip));
                Logger.LogInfo("PaintedUtils legacy PatchAll guarded for REPOLib 4.");
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so Awake still runs the remaining installs.
                Logger.LogError("Failed to install PaintedUtils compatibility guard: " + ex);
            }
        }

        private void InstallMCZombieAwakePatch()
        {
            try
            {
                Assembly mcZombieAssembly = AppDomain.CurrentDomain
                    .GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "MCZombieMod", StringComparison.OrdinalIgnoreCase));

                if (mcZombieAssembly == null)
                {
                    Logger.LogWarning("MCZombieMod assembly is not loaded yet.");
                    return;
                }

                // Unlike a missing assembly, which is only a warning, an assembly present without
                // the expected type or method is logged as an error.
                var type = mcZombieAssembly.GetType("MCZombieMod.MCZombieMod", false);
                if (type == null)
                {
                    Logger.LogError("MCZombieMod.MCZombieMod type not found.");
                    return;
                }

                MethodInfo original = AccessTools.Method(type, "Awake");
                if (original == null)
                {
                    Logger.LogError("MCZombieMod.Awake() not found.");
                    return;
                }

                MethodInfo prefix = AccessTools.Method(
                    typeof(MCZombieAwakeCompat),
                    nameof(MCZombieAwakeCompat.Prefix));

                // Patching Awake changes only later invocations, so this must happen before
                // MCZombieMod's component wakes.
                _harmony.Patch(original, prefix: new HarmonyMethod(prefix));

                Logger.LogInfo("MCZombieMod.Awake compatibility patch installed BEFORE MCZombie startup.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to install MCZombie compatibility patch: " + ex);
            }
        }
    }
}
