/*
 * Tests the sickness that eating Rotten Flesh brings on the local player. It covers the delayed
 * puke effect in front of the camera, the sickness timer, the relay of pukes to other players in a
 * room, and the cases of the setting being off or the puke asset missing. The constructor makes
 * sure a SemiPuke template exists as an asset outside any scene. The helpers advance the engine in
 * 0.1 s frames and use reflection to read the private _sickUntil and _nextPukeAt fields of the
 * FleshSickness component on Host.Manager.
 */
using System;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using MCZombieMod.Items;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace MCZombieCompat.Tests
{
    public class SicknessTests
    {
        private readonly PlayerAvatar _player;

        public SicknessTests()
        {
            Host.NewScene();
            // An object whose scene is invalid is an asset and not a scene instance. A template is
            // loaded only when no such asset exists, so later tests reuse the one already loaded.
            if (!Resources.FindObjectsOfTypeAll<SemiPuke>().Any(p => !p.gameObject.scene.IsValid()))
            {
                GameObject puke = new GameObject("Puke Effect");
                GameObject particles = new GameObject("Particles");
                particles.transform.parent = puke.transform;
                puke.AddComponent<SemiPuke>().BaseParticlesTransform = particles.transform;
                EngineHost.LoadAssetBundle("game", puke);
            }
            _player = Host.LocalPlayer();
        }

        private static RottenFleshValuable Flesh()
        {
            // Each call spawns a new Rotten Flesh through REPOLib, so every call gives a separate
            // item.
            return NetworkPrefabs.SpawnNetworkPrefab(NetworkPrefabs.GetNetworkPrefabRef("Rotten Flesh"), new Vector3(), Quaternion.identity).GetComponent<RottenFleshValuable>();
        }

        /// <summary>
        /// FindObjectsOfType returns only objects in loaded scenes, so the template asset is never
        /// counted here, only spawned pukes.
        /// </summary>
        private static SemiPuke[] Pukes() => UnityEngine.Object.FindObjectsOfType(typeof(SemiPuke)).Cast<SemiPuke>().ToArray();

        private static float RunUntilPuke(float max)
        {
            float run = 0f;
            // Advances 0.1 s per frame until a puke exists or max is reached, and returns the time
            // that passed. If no puke appears, the result is about max.
            for (; run < max && Pukes().Length == 0; run += 0.1f) EngineHost.RunFrame(0.1f);
            return run;
        }

        private static float Sickness(string field)
        {
            // Single throws unless the manager carries exactly one FleshSickness component.
            MonoBehaviour sickness = Host.Manager.GetComponents<MonoBehaviour>().Single(c => c.GetType().Name == "FleshSickness");
            return (float)sickness.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(sickness);
        }

        private static void ListenAsClientInGeneratedLevel()
        {
            PhotonNetwork.InRoom = true;
            GameObject level = new GameObject("Level");
            level.AddComponent<GameManager>();
            level.AddComponent<LevelGenerator>().Generated = true;
            // One frame lets the new level and the room state take effect before any event is
            // delivered.
            EngineHost.RunFrame(0.1f);
        }

        private static PlayerAvatar RemotePlayer()
        {
            PlayerAvatar remote = new GameObject("Remote Player").AddComponent<PlayerAvatar>();
            remote.photonView = remote.gameObject.AddComponent<PhotonView>();
            // 2002 is the ViewID that the received events below carry.
            remote.photonView.ViewID = 2002;
            remote.playerAvatarVisuals = remote.gameObject.AddComponent<PlayerAvatarVisuals>();
            remote.playerAvatarVisuals.headLookAtTransform = new GameObject("Head").transform;
            return remote;
        }

        [Fact]
        public void Eating_makes_the_local_player_puke_in_front_of_its_camera()
        {
            Transform camera = _player.localCamera.transform;
            // This quaternion is a 90 degree turn about Y, because sin and cos of 45 degrees give
            // the half-angle. So "in front of the camera" shows up along x.
            camera.rotation = new Quaternion(0f, (float)Math.Sin(Math.PI / 4), 0f, (float)Math.Cos(Math.PI / 4));

            Flesh().EatFlesh(_player.gameObject);
            float firstPuke = RunUntilPuke(8f);

            // The first puke comes somewhere between about 4 and 7 seconds after eating.
            Assert.InRange(firstPuke, 3.9f, 7.1f);
            SemiPuke puke = Assert.Single(Pukes());
            Assert.Same(camera, puke.transform.parent);
            Assert.Equal(1.3f, puke.transform.position.x, 3);
            Assert.Equal(1.8f, puke.transform.position.y, 3);
            Assert.Equal(3f, puke.transform.position.z, 3);
            // About 5.3 s later the puke object is gone again.
            EngineHost.Run(5.3f);
            Assert.Empty(Pukes());
        }

        [Fact]
        public void Each_item_is_eaten_once_another_players_eating_starts_nothing_and_eating_while_sick_extends_the_sickness()
        {
            PlayerAvatar other = new GameObject("Other Player").AddComponent<PlayerAvatar>();
            // Eating by any player other than the local one leaves _sickUntil negative, which
            // means there is no sickness.
            Flesh().EatFlesh(other.gameObject);
            Assert.True(Sickness("_sickUntil") < 0f);

            RottenFleshValuable flesh = Flesh();
            int eaten = Host.Count(Host.Log, "Local Player ate");
            flesh.EatFlesh(_player.gameObject);
            float sickUntil = Sickness("_sickUntil");
            // Eating sets the sickness to end 45 s from now.
            Assert.Equal(Time.time + 45f, sickUntil, 3);
            EngineHost.Run(2f);
            // Eating the same item again 2 s later is ignored: there is no new log line and the
            // end time stays the same.
            flesh.EatFlesh(_player.gameObject);
            Assert.Equal(eaten + 1, Host.Count(Host.Log, "Local Player ate"));
            Assert.Equal(sickUntil, Sickness("_sickUntil"));

            float nextPuke = Sickness("_nextPukeAt");
            int started = Host.Count(Host.Log, "local player is sick");
            // A new item eaten while sick moves the end to now + 45 s. It keeps the puke schedule
            // and logs no new start.
            Flesh().EatFlesh(_player.gameObject);
            Assert.Equal(nextPuke, Sickness("_nextPukeAt"));
            Assert.Equal(started, Host.Count(Host.Log, "local player is sick"));
            Assert.Equal(Time.time + 45f, Sickness("_sickUntil"), 3);
            // 44 s after the extension, the sickness is still running.
            EngineHost.Run(44f);
            Assert.True(Sickness("_sickUntil") > 0f);

            // At 46 s the sickness has ended, and eating the already-eaten item again starts
            // nothing.
            EngineHost.Run(2f);
            flesh.EatFlesh(_player.gameObject);
            Assert.True(Sickness("_sickUntil") < 0f);
            Assert.Equal(started, Host.Count(Host.Log, "local player is sick"));
        }

        [Fact]
        public void In_a_room_each_puke_is_sent_to_the_others_and_a_received_puke_plays_on_that_avatars_head()
        {
            PhotonNetwork.InRoom = true;
            // As master in a room, each local puke is sent to the others as one event.
            PhotonNetwork.IsMasterClient = true;
            Flesh().EatFlesh(_player.gameObject);
            RunUntilPuke(8f);
            EventData sent = Assert.Single(PhotonNetwork.SentEvents);
            Assert.Equal(173, sent.Code);
            Assert.Equal(1001, sent.CustomData);
            EngineHost.Run(5.3f);

            ListenAsClientInGeneratedLevel();
            PlayerAvatar remote = RemotePlayer();
            // Neither another event code nor a string payload plays anything. Only code 173 with
            // an int ViewID plays a puke, parented to that avatar's head look-at transform.
            PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = 172, CustomData = 2002 });
            PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = 173, CustomData = "2002" });
            Assert.Empty(Pukes());
            PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = 173, CustomData = 2002 });
            Assert.Same(remote.playerAvatarVisuals.headLookAtTransform, Assert.Single(Pukes()).transform.parent);
        }

        [Fact]
        public void With_the_setting_off_nothing_starts_or_plays()
        {
            // With the setting off, neither local eating nor a received event starts anything.
            Host.Setting("FleshSicknessEffect").Value = false;
            ListenAsClientInGeneratedLevel();
            RemotePlayer();

            Flesh().EatFlesh(_player.gameObject);
            PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = 173, CustomData = 2002 });
            // 8 s is past the latest time at which a first puke comes.
            EngineHost.Run(8f);

            Assert.True(Sickness("_sickUntil") < 0f);
            Assert.Empty(Pukes());
        }

        [Fact]
        public void Without_a_puke_asset_nothing_plays_and_one_warning_is_logged()
        {
            // This also destroys the template asset. The next test's constructor loads a new one
            // because none is left.
            foreach (SemiPuke asset in Resources.FindObjectsOfTypeAll<SemiPuke>()) UnityEngine.Object.Destroy(asset.gameObject);

            Flesh().EatFlesh(_player.gameObject);
            // Over 30 s the sickness reaches several puke times, yet the warning is logged only
            // once.
            EngineHost.Run(30f);

            Assert.Empty(Pukes());
            Assert.Equal(1, Host.Count(Host.Log, "no SemiPuke template found"));
        }
    }
}
