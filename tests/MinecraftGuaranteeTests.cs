/*
 * Drives the plugin's Minecraft zombie guarantee through the engine host's clock. Each test opens
 * a level with a GameManager, a generated LevelGenerator, a RunManager with a named current level,
 * an EnemyDirector and three level points. It then adds enemies, runs time, and checks which
 * enemies remain and what was logged. The constructor resets the scene and creates the local
 * player first.
 */
using System.Linq;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace MCZombieCompat.Tests
{
    public class MinecraftGuaranteeTests
    {
        /// <summary>
        /// The counter is static, so the numbering carries on across the test instances of the run.
        /// </summary>
        private static int _levels;
        private EnemyDirector _director;

        // Another mod's type, in an assembly loaded before the game's, with the simple name of the
        // game's EnemyParent: the guarantee still finds the game's enemies.
        private static class OtherMod { internal sealed class EnemyParent { } }

        public MinecraftGuaranteeTests()
        {
            Host.NewScene();
            Host.LocalPlayer();
        }

        // Each level gets a name of its own, so the plugin sees a level it has not seen before.
        private void OpenLevel(string name)
        {
            GameObject level = new GameObject("Level");
            level.AddComponent<GameManager>();
            level.AddComponent<LevelGenerator>().Generated = true;
            RunManager run = level.AddComponent<RunManager>();
            run.levelCurrent = (Level)ScriptableObject.CreateInstance(typeof(Level));
            // If two levels were opened earlier in the run, OpenLevel("Stronghold") names this one
            // "Stronghold 3".
            run.levelCurrent.name = name + " " + ++_levels;
            _director = level.AddComponent<EnemyDirector>();
            // The points sit at x 0, 20 and 41; the first test expects the zombie at 41, the point
            // nearest the replaced enemy at 38.
            foreach (float x in new[] { 0f, 20f, 41f })
                new GameObject("Level Point").AddComponent<LevelPoint>().transform.position = new Vector3(x, 0f, 1f);
        }

        private EnemyParent Enemy(string name, int difficulty, float x)
        {
            EnemyParent enemy = new GameObject("Enemy - " + name).AddComponent<EnemyParent>();
            enemy.enemyName = name;
            enemy.difficulty = difficulty;
            enemy.transform.position = new Vector3(x, 0f, 0f);
            _director.enemiesSpawned.Add(enemy);
            return enemy;
        }

        /// <summary>
        /// FindObjectsOfType skips destroyed and inactive objects and assets, so only zombies live
        /// in the scene are counted.
        /// </summary>
        private static EnemyParent[] Zombies() => Object.FindObjectsOfType(typeof(EnemyParent)).Cast<EnemyParent>().Where(e => e.enemyName == "MCZombie").ToArray();

        private static void RunUntilLogged(string line, float max)
        {
            int before = Host.Count(Host.Log, line);
            // Frames of 0.1 s run until the line appears once more than before, or until max
            // seconds pass, so an older copy of the line in the log doesn't end the wait.
            for (float run = 0f; run < max && Host.Count(Host.Log, line) == before; run += 0.1f) EngineHost.RunFrame(0.1f);
        }

        [Fact]
        public void On_a_Minecraft_map_the_furthest_enemy_of_the_zombies_tier_is_replaced_by_a_zombie_at_the_nearest_level_point()
        {
            OpenLevel("Level - Minecraft Village");
            // Gnome at 45 is furthest but of tier 0; among the tier 1 enemies, Far at 38 lies
            // beyond Near at 10, so Far is the one expected to be replaced.
            EnemyParent gnome = Enemy("Gnome", 0, 45f);
            EnemyParent near = Enemy("Near", 1, 10f);
            EnemyParent far = Enemy("Far", 1, 38f);

            EngineHost.Run(20f);

            EnemyParent zombie = Assert.Single(Zombies());
            Assert.Equal(41f, zombie.transform.position.x);
            Assert.True(far == null);
            Assert.DoesNotContain(far, _director.enemiesSpawned);
            Assert.True(near != null && gnome != null);
            Assert.Contains(zombie, _director.enemiesSpawned);
            Assert.Contains("MCZombie LIVE QUOTA REPLACE complete | replaced='Far'", Host.Log);
        }

        [Fact]
        public void A_zombie_already_there_changes_nothing()
        {
            OpenLevel("Level - Minecraft Cave");
            // A zombie spawned through REPOLib before the check; the plugin must count it and
            // leave the tier 1 enemy alone.
            Enemies.SpawnEnemy(Enemies.AllEnemies.First(s => s.name.Contains("MCZombie")), new Vector3(), Quaternion.identity, false);
            EnemyParent same = Enemy("Same Tier", 1, 30f);

            EngineHost.Run(20f);

            Assert.Single(Zombies());
            Assert.True(same != null);
            Assert.Contains("MCZombie LIVE QUOTA OK | zombie already active naturally", Host.Log);
        }

        [Fact]
        public void Without_an_enemy_of_the_zombies_tier_it_gives_up_after_five_attempts()
        {
            OpenLevel("Stronghold");
            Enemy("Gnome", 0, 30f);
            // Warnings already logged by earlier tests are counted first, so the run must add
            // exactly five more.
            int warnings = Host.Count(Host.Log, "no active enemy of zombie tier 1");

            EngineHost.Run(30f);

            Assert.Empty(Zombies());
            Assert.Equal(warnings + 5, Host.Count(Host.Log, "no active enemy of zombie tier 1"));
            Assert.Contains("no replacement after 5 attempts; giving up for 'Stronghold", Host.Log);
        }

        [Fact]
        public void A_zombie_not_counted_within_six_seconds_leaves_the_enemy_in_place()
        {
            OpenLevel("Level - Minecraft Village");
            EnemyParent victim = Enemy("Victim", 1, 30f);

            RunUntilLogged("MCZombie LIVE QUOTA REPLACE pending | replace='Victim'", 20f);
            // The stub's Destroy is immediate, so the plugin never sees the spawned zombie.
            foreach (EnemyParent zombie in Zombies()) Object.Destroy(zombie.gameObject);
            RunUntilLogged("spawned zombie was not confirmed after 6s; original enemy kept.", 10f);

            Assert.True(victim != null);
            Assert.Contains(victim, _director.enemiesSpawned);
        }

        [Fact]
        public void Another_level_the_setting_off_or_a_client_spawns_and_removes_nothing()
        {
            void Check(string level)
            {
                OpenLevel(level);
                EnemyParent same = Enemy("Same Tier", 1, 30f);
                EngineHost.Run(20f);
                Assert.Empty(Zombies());
                Assert.True(same != null);
                EngineHost.ClearScene(Host.Manager);
            }

            // Three cases share this test: another map, the setting off, and being in a room as a
            // non-master client. ClearScene between them removes the level but keeps the manager.
            Check("Level - Arctic");
            Host.Setting("GuaranteeMinecraftZombie").Value = false;
            Check("Level - Minecraft Village");
            Host.Setting("GuaranteeMinecraftZombie").Value = true;
            PhotonNetwork.InRoom = true;
            Check("Level - Minecraft Village");
        }
    }
}
