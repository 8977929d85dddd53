// Small working replacement for MCZombieMod, the mod that MCZombieFix fixes (assembly MCZombieMod).
// Its asset bundle is built in code (the real one is a file beside the DLL) and holds the zombie's
// EnemySetup, its prefab "Enemy - MCZombie" and the "Rotten Flesh" valuable. Its own Awake was written
// for the REPOLib before 4, whose enemy registration REPOLib 4 no longer has, so it registers nothing.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MCZombieMod.AI;
using MCZombieMod.Items;
using Photon.Pun;
using UnityEngine;

namespace MCZombieMod
{
    [BepInPlugin("MCZombieMod", "MCZombieMod", "1.0.0")]
    public class MCZombieMod : BaseUnityPlugin
    {
        public static MCZombieMod Instance { get; private set; }

        internal static MCZombieConfig BoundConfig;

        internal Harmony Harmony;

        private AssetBundle _assetBundle;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            Instance = this;
            BoundConfig = new MCZombieConfig(Config);
            LoadAssetBundle();
            FixAllPrefabAudioMixerGroups();
            Harmony = new Harmony("MCZombieMod");
            Patch();
            Logger.LogInfo("MCZombieMod own start-up ran.");
        }

        private void LoadAssetBundle()
        {
            EnemySetup setup = (EnemySetup)ScriptableObject.CreateInstance(typeof(EnemySetup));
            setup.name = "Enemy Setup - MCZombie";

            GameObject zombie = new GameObject("Enemy - MCZombie");
            EnemyParent parent = zombie.AddComponent<EnemyParent>();
            parent.enemyName = "MCZombie";
            parent.difficulty = 1;
            Enemy enemy = zombie.AddComponent<Enemy>();
            enemy.Vision = zombie.AddComponent<EnemyVision>();
            enemy.Rigidbody = zombie.AddComponent<EnemyRigidbody>();
            enemy.Rigidbody.physGrabObject = zombie.AddComponent<PhysGrabObject>();
            EnemyMCZombie ai = zombie.AddComponent<EnemyMCZombie>();
            ai._enemy = enemy;
            ai._photonView = zombie.AddComponent<PhotonView>();

            GameObject flesh = new GameObject("Rotten Flesh");
            flesh.AddComponent<ValuableObject>();
            flesh.AddComponent<RottenFleshValuable>();
            flesh.AddComponent<PhotonView>();

            _assetBundle = EngineHost.LoadAssetBundle("mczombie", setup, zombie, flesh);
        }

        // The stand-in plays no audio: this only counts the prefabs whose sources it would route to the
        // game's mixer groups.
        private void FixAllPrefabAudioMixerGroups()
        {
            Logger.LogInfo("Audio mixer groups fixed on " + _assetBundle.LoadAllAssets<GameObject>().Length + " prefab(s).");
        }

        private void Patch()
        {
            Harmony.PatchAll(typeof(MCZombieMod).Assembly);
            Logger.LogInfo("Patches applied with " + Harmony.Id + ".");
        }
    }

    public class MCZombieConfig
    {
        public MCZombieConfig(ConfigFile cfg)
        {
            cfg.Bind("Items", "Rotten Flesh", true, "Zombies drop Rotten Flesh.");
        }
    }
}

namespace MCZombieMod.Items
{
    public class RottenFleshValuable : MonoBehaviour
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("MCZombieMod");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EatFlesh(GameObject player)
        {
            Log.LogInfo(player.name + " ate " + name + ".");
        }
    }
}

namespace MCZombieMod.AI
{
    public class EnemyMCZombie : MonoBehaviour
    {
        public enum State
        {
            Idle,
            Chase,
            Attack,
            Stun
        }

        public State currentState;

        internal Enemy _enemy;

        internal PhotonView _photonView;

        private PlayerAvatar _targetPlayer;

        public void UpdateState(State state)
        {
            currentState = state;
        }

        // The mod's own reaction: it chases only a target that it already has.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnGrabbed()
        {
            if (_targetPlayer != null) UpdateState(State.Chase);
        }

        public void UpdatePlayerTargetRPC(int viewID)
        {
            PhotonView view = PhotonView.Find(viewID);
            _targetPlayer = view != null ? view.GetComponent<PlayerAvatar>() : null;
        }
    }
}
