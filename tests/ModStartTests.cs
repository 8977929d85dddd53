/*
 * Checks what the plugin's start leaves behind for two other mods. PaintedUtils must load without
 * any Harmony patches of its own. MCZombieMod must come up through REPOLib 4 with its config, its
 * enemy setup, its network prefab and its own Harmony id. The tests read the non-public static
 * LastMCZombieSetup through reflection. Any test that overwrites it or renames the zombie prefab
 * puts things back in a finally block, so the other tests still see the registered state.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace MCZombieCompat.Tests
{
    public class ModStartTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test begins in a new scene.
        /// </summary>
        public ModStartTests() => Host.NewScene();

        // Another mod's type, in an assembly loaded before the game's, with the simple name of the
        // game's EnemySetup: the mod's start still finds the game's own type.
        private static class OtherMod { internal sealed class EnemySetup { } }

        /// <summary>
        /// Wraps the static LastMCZombieSetup of MCZombieFix.EnemyRegistration. The setter lets a
        /// test record another setup or null, and the test must always restore the registered one
        /// afterwards.
        /// </summary>
        private static EnemySetup Recorded
        {
            get => (EnemySetup)Host.Internal("MCZombieFix.EnemyRegistration", "LastMCZombieSetup");
            // The type is looked up by name in the plugin's assembly because it is not public.
            // Null is passed as the target because the property is static.
            set => typeof(MCZombieFix.Plugin).Assembly.GetType("MCZombieFix.EnemyRegistration")
                .GetProperty("LastMCZombieSetup", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
        }

        [Fact]
        public void PaintedUtils_starts_without_its_legacy_PatchAll()
        {
            // The skip message and the mod's own load message must both appear, which shows the
            // mod still started after its patching was skipped.
            Assert.Contains("Skipped PaintedUtils legacy Harmony PatchAll incompatible with REPOLib 4.", Host.Log);
            Assert.Contains("[Info:PaintedUtils] PaintedUtils loaded.", Host.Log);
            // No patched method in the process may list PaintedUtils among its Harmony owners.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("PaintedUtils"));
        }

        [Fact]
        public void MCZombieMod_starts_through_REPOLib_4_instead_of_its_own_Awake()
        {
            Type mod = typeof(MCZombieMod.MCZombieMod);
            // The mod's static Instance must be the very object that the start created, not a
            // second instance.
            Assert.Same(Host.Mod, MCZombieMod.MCZombieMod.Instance);
            Assert.NotNull(mod.GetField("BoundConfig", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
            // The config file gets an [Items] section only after the mod's config binding has run.
            Assert.Contains("[Items]", System.IO.File.ReadAllText(System.IO.Path.Combine(Host.Root, "config", "MCZombieMod.cfg")));
            Assert.Contains(Recorded, Enemies.AllEnemies);
            Assert.Equal("Enemy - MCZombie", Assert.Single(Recorded.spawnObjects).name);
            // An invalid scene means the spawn object is a prefab asset and not an object placed
            // in the running scene.
            Assert.False(Recorded.spawnObjects[0].scene.IsValid());
            Assert.NotNull(NetworkPrefabs.GetNetworkPrefabRef("Rotten Flesh"));
            Assert.Contains("Rotten Flesh network prefab(s) cached: 1", Host.Log);
            Assert.Contains("[Info:MCZombieMod] Audio mixer groups fixed on 2 prefab(s).", Host.Log);
            // The mod's Harmony field must hold the compat id, so its patches can be told apart
            // from any others.
            Assert.Equal("MCZombieMod.compat.original", ((Harmony)mod.GetField("Harmony", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Host.Mod)).Id);
            Assert.Contains("[Info:MCZombieMod] Patches applied with MCZombieMod.compat.original.", Host.Log);
            // This text would show up in the log if the mod's own start-up ran as well.
            Assert.DoesNotContain("own start-up ran", Host.Log);
        }

        [Fact]
        public void Enemy_lookup_by_a_zombie_name_returns_the_recorded_setup_and_other_names_get_REPOLibs_answer()
        {
            EnemySetup registered = Recorded;
            // Matching ignores case and accepts the word anywhere in the name, so "zombie" and
            // "Some MCZOMBIE" both match. "Gnome" and the empty string go to REPOLib's lookup,
            // which finds nothing here.
            Assert.Same(registered, Enemies.GetEnemyByName("zombie"));
            Assert.Same(registered, Enemies.GetEnemyByName("Some MCZOMBIE"));
            Assert.Null(Enemies.GetEnemyByName("Gnome"));
            Assert.Null(Enemies.GetEnemyByName(""));
            Assert.Same(registered, Enemies.GetEnemyByName("Enemy Setup - MCZombie"));

            EnemySetup other = (EnemySetup)ScriptableObject.CreateInstance(typeof(EnemySetup));
            try
            {
                // The lookup uses whatever is recorded at the moment of the call. When null is
                // recorded, REPOLib's own lookup still finds the registered setup.
                Recorded = other;
                Assert.Same(other, Enemies.GetEnemyByName("zombie"));
                Recorded = null;
                Assert.Same(registered, Enemies.GetEnemyByName("zombie"));
            }
            finally
            {
                // The registered setup is put back even if an assertion fails, because other tests
                // read the same static.
                Recorded = registered;
            }
        }

        [Fact]
        public void Registration_without_the_zombie_prefab_throws_before_REPOLib_gets_the_setup()
        {
            EnemySetup registered = Recorded;
            // Every loaded copy of the zombie prefab, across all asset bundles, is collected so
            // that all of them can be renamed and later restored.
            GameObject[] prefabs = AssetBundle.GetAllLoadedAssetBundles().SelectMany(b => b.LoadAllAssets<GameObject>()).Where(g => g.name == "Enemy - MCZombie").ToArray();
            EnemySetup orphan = (EnemySetup)ScriptableObject.CreateInstance(typeof(EnemySetup));
            MethodInfo register = typeof(MCZombieFix.Plugin).Assembly.GetType("MCZombieFix.EnemyRegistration").GetMethod("RegisterEnemy", BindingFlags.Static | BindingFlags.NonPublic);
            try
            {
                // Once no asset named Enemy - MCZombie is left, RegisterEnemy cannot find its
                // prefab.
                foreach (GameObject prefab in prefabs) prefab.name = "Renamed";
                // Reflection wraps the thrown exception, so the message is checked on
                // InnerException.
                TargetInvocationException error = Assert.Throws<TargetInvocationException>(() => register.Invoke(null, new object[] { orphan }));
                Assert.Equal("Prefab 'Enemy - MCZombie' not found.", error.InnerException.Message);
                // The throw comes before the setup reaches REPOLib and before any spawn object is
                // attached.
                Assert.DoesNotContain(orphan, Enemies.AllEnemies);
                Assert.Empty(orphan.spawnObjects);

                MethodInfo awake = typeof(MCZombieFix.Plugin).Assembly.GetType("MCZombieFix.MCZombieAwakeCompat").GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic);
                // When the Awake prefix gets an object that is not the mod, it returns false and
                // logs the exception instead of throwing it. In Harmony, a false prefix result
                // means the patched Awake does not run.
                Assert.False((bool)awake.Invoke(null, new object[] { new GameObject("Not the mod") }));
                Assert.Contains("MCZombie compatible Awake failed: System.MissingMethodException", Host.Log);
            }
            finally
            {
                // The names are restored in finally so that later tests still find the prefab.
                foreach (GameObject prefab in prefabs) prefab.name = "Enemy - MCZombie";
                Recorded = registered;
            }
        }
    }
}
