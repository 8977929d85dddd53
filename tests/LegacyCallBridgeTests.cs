/*
 * Exercises LegacyCallBridge's adapters: registering and spawning network prefabs by id, finding
 * valuables by name, spawning valuables, warping agents and releasing held items. Assertions check
 * both the returned objects and the lines the bridge writes to the log.
 */
using System.Collections;
using MCZombieFix;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace MCZombieCompat.Tests
{
    public class LegacyCallBridgeTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts from the reset done by
        /// Host.NewScene.
        /// </summary>
        public LegacyCallBridgeTests() => Host.NewScene();

        /// <summary>
        /// Eat is a coroutine of a component on the item with ViewID 31. The release test expects
        /// the bridge to reach that item from the enumerator alone.
        /// </summary>
        private sealed class Eater : MonoBehaviour
        {
            public IEnumerator Eat()
            {
                yield return name;
            }
        }

        /// <summary>
        /// The prefab goes into a loaded asset bundle, so it stays out of the scene; when
        /// registered is true it is also handed to REPOLib.
        /// </summary>
        private static ValuableObject Valuable(string name, bool registered)
        {
            GameObject prefab = new GameObject(name);
            ValuableObject valuable = prefab.AddComponent<ValuableObject>();
            EngineHost.LoadAssetBundle(name, prefab);
            if (registered) NetworkPrefabs.RegisterNetworkPrefab(prefab);
            return valuable;
        }

        [Fact]
        public void Registered_prefab_spawns_by_its_id()
        {
            LegacyCallBridge.RegisterNetworkPrefabLegacyCompat(new GameObject("Bridge Crate"));

            GameObject spawned = LegacyCallBridge.SpawnNetworkPrefabLegacy("Bridge Crate", new Vector3(2f, 0f, 0f), Quaternion.identity, 0, null);

            Assert.Equal("Bridge Crate(Clone)", spawned.name);
            Assert.Equal(2f, spawned.transform.position.x);
        }

        [Fact]
        public void Ids_that_only_the_cache_matches_are_registered_and_spawned_and_unknown_ids_give_null()
        {
            // Neither id equals a registered name here, yet both must give a Rotten Flesh clone;
            // an id that matches nothing gives null and a log line.
            Assert.Equal("Rotten Flesh(Clone)", LegacyCallBridge.SpawnNetworkPrefabLegacy("Rotten Flesh(Clone)", new Vector3(), Quaternion.identity, 0, null).name);
            Assert.Equal("Rotten Flesh(Clone)", LegacyCallBridge.SpawnNetworkPrefabLegacy("rotten-flesh", new Vector3(), Quaternion.identity, 0, null).name);

            Assert.Null(LegacyCallBridge.SpawnNetworkPrefabLegacy("No Such Prefab", new Vector3(), Quaternion.identity, 0, null));
            Assert.Contains("network prefab ID not resolvable: No Such Prefab", Host.Log);
        }

        [Fact]
        public void Valuable_by_name_comes_from_REPOLib_else_from_loaded_assets_by_normalised_name()
        {
            // The bridge must return the registered prefab's own component, not a copy, which is
            // why Assert.Same is used.
            Assert.Same(NetworkPrefabs.GetNetworkPrefabRef("Rotten Flesh").Prefab.GetComponent<ValuableObject>(), LegacyCallBridge.GetValuableByNameCompat("Rotten Flesh"));

            ValuableObject vase = Valuable("Painted Vase", false);
            // The vase is only in an asset bundle. Both "Painted Vase (Clone)" and "paintedvase"
            // must find it, while an empty or unknown name gives null.
            Assert.Same(vase, LegacyCallBridge.GetValuableByNameCompat("Painted Vase (Clone)"));
            Assert.Same(vase, LegacyCallBridge.GetValuableByNameCompat("paintedvase"));
            Assert.Null(LegacyCallBridge.GetValuableByNameCompat(""));
            Assert.Null(LegacyCallBridge.GetValuableByNameCompat("Painted Chair"));
        }

        [Fact]
        public void Valuable_spawns_through_REPOLib_else_as_a_local_copy_only_on_the_host()
        {
            GameObject spawned = LegacyCallBridge.SpawnValuableLegacy(Valuable("Bridge Gem", true), new Vector3(0f, 3f, 0f), Quaternion.identity);
            Assert.Equal("Bridge Gem(Clone)", spawned.name);
            Assert.Equal(3f, spawned.transform.position.y);
            Assert.Contains("legacy SpawnValuable adapted through REPOLib.Modules.Valuables.SpawnValuable(PrefabRef, Vector3, Quaternion)", Host.Log);

            ValuableObject unregistered = Valuable("Bridge Pearl", false);
            Assert.Equal("Bridge Pearl(Clone)", LegacyCallBridge.SpawnValuableLegacy(unregistered, new Vector3(), Quaternion.identity).name);
            Assert.Contains("used host-only local Instantiate fallback", Host.Log);
            // With InRoom true and IsMasterClient still false from NewScene, the local fallback
            // must give null.
            PhotonNetwork.InRoom = true;
            Assert.Null(LegacyCallBridge.SpawnValuableLegacy(unregistered, new Vector3(), Quaternion.identity));
        }

        [Fact]
        public void Warp_uses_the_agents_own_Warp_else_its_inner_NavMeshAgent_else_its_transform()
        {
            NavMeshAgent plain = new GameObject("Plain Agent").AddComponent<NavMeshAgent>();
            LegacyCallBridge.WarpCompat(plain, new Vector3(1f, 0f, 0f));
            Assert.Equal(1f, plain.transform.position.x);

            // The inner agent sits on another object, so warping moves only it and the enemy's own
            // transform stays at 0; once Agent is null, the enemy's transform itself moves.
            EnemyNavMeshAgent enemy = new GameObject("Enemy Agent").AddComponent<EnemyNavMeshAgent>();
            enemy.Agent = new GameObject("Inner Agent").AddComponent<NavMeshAgent>();
            LegacyCallBridge.WarpCompat(enemy, new Vector3(2f, 0f, 0f));
            Assert.Equal(2f, enemy.Agent.transform.position.x);
            Assert.Equal(0f, enemy.transform.position.x);

            enemy.Agent = null;
            LegacyCallBridge.WarpCompat(enemy, new Vector3(3f, 0f, 0f));
            Assert.Equal(3f, enemy.transform.position.x);
        }

        [Fact]
        public void Release_takes_the_ViewID_from_the_eat_context_else_from_the_grabber_and_without_one_releases_nothing()
        {
            PhysGrabber grabber = new GameObject("Grabber").AddComponent<PhysGrabber>();
            GameObject item = new GameObject("Held Flesh");
            item.AddComponent<PhotonView>().ViewID = 31;
            Eater eater = item.AddComponent<Eater>();
            void Hold(GameObject held)
            {
                grabber.grabbedPhysGrabObject = held.AddComponent<PhysGrabObject>();
                grabber.grabbedPhysGrabObject.playerGrabbing.Add(grabber);
            }

            // The grabber holds an item with ViewID 30, but the bridge must take 31 from the eat
            // context, and the grab is asserted to remain.
            Hold(new GameObject("Other Item"));
            grabber.grabbedPhysGrabObject.gameObject.AddComponent<PhotonView>().ViewID = 30;
            LegacyCallBridge.ReleaseObjectLegacy(grabber, 2f, eater.Eat());
            Assert.Contains("adapted to ReleaseObject(viewID=31, force=2)", Host.Log);
            Assert.NotNull(grabber.grabbedPhysGrabObject);

            // Without an eat context, the held item's own PhotonView is used, and releasing it
            // clears the grab.
            Hold(item);
            LegacyCallBridge.ReleaseObjectLegacy(grabber, 2f, null);
            Assert.Null(grabber.grabbedPhysGrabObject);

            // A held item with no PhotonView leaves no id to release, so a warning is logged and
            // the grab stays.
            Hold(new GameObject("Item Without View"));
            LegacyCallBridge.ReleaseObjectLegacy(grabber, 2f, null);
            Assert.Contains("could not resolve held item PhotonView ID", Host.Log);
            Assert.NotNull(grabber.grabbedPhysGrabObject);
        }
    }
}
