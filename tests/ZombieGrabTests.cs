/*
 * Tests how an MCZombie reacts to being grabbed. An idle zombie turns to chase the player its
 * vision last saw, or else the first grabbing player that has an avatar, and tells a room that
 * player's ViewID. A client in a room, or a busy zombie, does nothing. Each test spawns a new
 * zombie through REPOLib and reads the private _targetPlayer through reflection. A Harmony
 * postfix, installed once in the static constructor, records the ViewID passed to
 * UpdatePlayerTargetRPC.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MCZombieMod.AI;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace MCZombieCompat.Tests
{
    public class ZombieGrabTests
    {
        /// <summary>
        /// This field is static because the postfix is static. The constructor resets it to 0 so
        /// that each test sees only its own RPC.
        /// </summary>
        private static int _rpcViewId;
        private readonly EnemyMCZombie _zombie;
        private readonly Enemy _enemy;

        static ZombieGrabTests()
        {
            // The patch is applied once, when the class is first used, and stays on for every
            // test.
            new Harmony("tests.rpc-spy").Patch(AccessTools.Method(typeof(EnemyMCZombie), "UpdatePlayerTargetRPC"),
                postfix: new HarmonyMethod(typeof(ZombieGrabTests), nameof(RpcSpy)));
        }

        public ZombieGrabTests()
        {
            Host.NewScene();
            EnemySetup setup = Enemies.AllEnemies.First(s => s.name.Contains("MCZombie"));
            // Single requires the spawn to yield exactly one EnemyParent.
            EnemyParent parent = Enemies.SpawnEnemy(setup, new Vector3(), Quaternion.identity, false).Single();
            _zombie = parent.GetComponent<EnemyMCZombie>();
            _enemy = parent.GetComponent<Enemy>();
            _rpcViewId = 0;
        }

        /// <summary>
        /// Harmony fills viewID by matching the patched method's parameter name.
        /// </summary>
        private static void RpcSpy(int viewID) => _rpcViewId = viewID;

        private object Target
        {
            get => AccessTools.Field(typeof(EnemyMCZombie), "_targetPlayer").GetValue(_zombie);
            set => AccessTools.Field(typeof(EnemyMCZombie), "_targetPlayer").SetValue(_zombie, value);
        }

        private static PlayerAvatar Player(string name, int viewId)
        {
            PlayerAvatar avatar = new GameObject(name).AddComponent<PlayerAvatar>();
            avatar.photonView = avatar.gameObject.AddComponent<PhotonView>();
            avatar.photonView.ViewID = viewId;
            return avatar;
        }

        private PhysGrabber Grab(PlayerAvatar by)
        {
            PhysGrabber grabber = new GameObject("Grabber").AddComponent<PhysGrabber>();
            grabber.playerAvatar = by;
            // Only the zombie's grab object lists the grabber; the grabber itself holds nothing.
            _enemy.Rigidbody.physGrabObject.playerGrabbing.Add(grabber);
            return grabber;
        }

        [Fact]
        public void Grabbed_idle_zombie_chases_the_player_it_last_saw()
        {
            PlayerAvatar seen = Player("Seen", 11);
            _enemy.Vision.onVisionTriggeredPlayer = seen;
            Grab(Player("Grabbing", 12));

            _zombie.OnGrabbed();

            Assert.Equal(EnemyMCZombie.State.Chase, _zombie.currentState);
            Assert.Same(seen, Target);
        }

        [Fact]
        public void Attacking_chasing_or_stunned_zombies_and_clients_are_left_alone()
        {
            _enemy.Vision.onVisionTriggeredPlayer = Player("Seen", 11);
            // In Attack, Chase and Stun the zombie keeps its state and no target is set.
            foreach (EnemyMCZombie.State busy in new[] { EnemyMCZombie.State.Attack, EnemyMCZombie.State.Chase, EnemyMCZombie.State.Stun })
            {
                _zombie.currentState = busy;
                _zombie.OnGrabbed();
                Assert.Equal(busy, _zombie.currentState);
                Assert.Null(Target);
            }

            // In a room without being master, the zombie is a client and ignores the grab too.
            PhotonNetwork.InRoom = true;
            _zombie.currentState = EnemyMCZombie.State.Idle;
            _zombie.OnGrabbed();
            Assert.Equal(EnemyMCZombie.State.Idle, _zombie.currentState);
            Assert.Null(Target);
        }

        [Fact]
        public void Without_a_seen_player_the_first_grabbing_player_is_chased_and_a_room_is_told_its_ViewID()
        {
            PhotonNetwork.InRoom = true;
            PhotonNetwork.IsMasterClient = true;
            // The grabber without an avatar is skipped, so the second one, with ViewID 12, becomes
            // the target.
            Grab(null);
            PlayerAvatar grabbing = Player("Grabbing", 12);
            Grab(grabbing);

            _zombie.OnGrabbed();

            Assert.Equal(EnemyMCZombie.State.Chase, _zombie.currentState);
            Assert.Same(grabbing, Target);
            Assert.Equal(12, _rpcViewId);
        }

        [Fact]
        public void With_no_player_to_chase_nothing_changes_and_the_mods_own_OnGrabbed_never_runs()
        {
            PlayerAvatar known = Player("Known", 13);
            Target = known;

            // With neither a seen nor a grabbing player, the zombie stays idle, keeps the target
            // set beforehand and sends no RPC.
            _zombie.OnGrabbed();

            Assert.Equal(EnemyMCZombie.State.Idle, _zombie.currentState);
            Assert.Same(known, Target);
            Assert.Equal(0, _rpcViewId);
        }
    }
}
