// The host's part for the tests: the plugin is loaded once for the whole run, as the chainloader does
// (mod assemblies already loaded, MCZombieFix first, then MCZombieMod and PaintedUtils), and every
// console line is kept so that tests can read the log.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MCZombieCompat.Tests
{
    /// <summary>
    /// Static state shared by every test class. The static constructor runs once: it sends the
    /// console into a buffer, points the host's paths at a fresh temporary folder, and adds the
    /// plugin and the two mods to one manager object in that order. Tests then read Log, count
    /// lines in it, reset the scene with NewScene, and reach the plugin's private settings and
    /// members by reflection.
    /// </summary>
    internal static class Host
    {
        private static readonly StringBuilder Console = new StringBuilder();

        /// <summary>
        /// Root carries a new GUID, so each run starts with no config file left by an earlier one.
        /// </summary>
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "mczombiecompat-tests-" + Guid.NewGuid().ToString("N"));

        internal static readonly GameObject Manager;

        internal static readonly MCZombieFix.Plugin Plugin;

        internal static readonly MCZombieMod.MCZombieMod Mod;

        static Host()
        {
            // Every Console.WriteLine, including the stub's Debug.LogWarning, lands in the buffer
            // that Log returns.
            System.Console.SetOut(TextWriter.Synchronized(new StringWriter(Console)));
            Paths.ConfigPath = Path.Combine(Root, "config");
            Paths.PluginPath = Directory.CreateDirectory(Path.Combine(Root, "plugins")).FullName;
            Paths.ManagedPath = AppContext.BaseDirectory;
            Paths.BepInExAssemblyDirectory = AppContext.BaseDirectory;
            // The typeof expressions make the three mod assemblies load before the plugin
            // component is added, so they are already present when its Awake runs.
            GC.KeepAlive(new[] { typeof(REPOLib.Modules.Enemies), typeof(MCZombieMod.MCZombieMod), typeof(PaintedUtils.PaintedUtils) });
            Manager = new GameObject("BepInEx_Manager");
            Plugin = Manager.AddComponent<MCZombieFix.Plugin>();
            Mod = Manager.AddComponent<MCZombieMod.MCZombieMod>();
            Manager.AddComponent<PaintedUtils.PaintedUtils>();
        }

        internal static string Log
        {
            get { lock (Console) return Console.ToString(); }
        }

        internal static int Count(string text, string line)
        {
            int count = 0;
            // Overlapping matches count because the next search starts at at + 1; for example,
            // "aa" in "aaa" is counted twice.
            for (int at = text.IndexOf(line, StringComparison.Ordinal); at >= 0; at = text.IndexOf(line, at + 1, StringComparison.Ordinal)) count++;
            return count;
        }

        // An empty scene, out of any room, with both settings on; the time run lets any sickness end
        // and the plugin's loop see that no level is open.
        internal static void NewScene()
        {
            EngineHost.ClearScene(Manager);
            PhotonNetwork.InRoom = false;
            PhotonNetwork.IsMasterClient = false;
            PhotonNetwork.SentEvents.Clear();
            PlayerAvatar.instance = null;
            RunManager.instance = null;
            GameManager.instance = null;
            LevelGenerator.Instance = null;
            Setting("GuaranteeMinecraftZombie").Value = true;
            Setting("FleshSicknessEffect").Value = true;
            EngineHost.Run(46f, 0.5f);
        }

        internal static ConfigEntry<bool> Setting(string field)
        {
            // The name must match a private static field of the plugin holding a
            // ConfigEntry<bool>; otherwise the lookup gives null and the call throws.
            return (ConfigEntry<bool>)typeof(MCZombieFix.Plugin).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        }

        internal static object Internal(string type, string member)
        {
            Type owner = typeof(MCZombieFix.Plugin).Assembly.GetType(type);
            // A property of that name is tried first; a missing property, or a null value from it,
            // falls through to a field. If neither exists the result is null, and an unknown type
            // name throws.
            return owner.GetProperty(member, BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null)
                ?? owner.GetField(member, BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
        }

        internal static PlayerAvatar LocalPlayer()
        {
            // The avatar becomes PlayerAvatar.instance until the next NewScene clears it.
            GameObject go = new GameObject("Local Player");
            PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
            avatar.isLocal = true;
            avatar.photonView = go.AddComponent<PhotonView>();
            avatar.photonView.ViewID = 1001;
            GameObject head = new GameObject("Camera");
            head.transform.parent = go.transform;
            head.transform.position = new Vector3(1f, 2f, 3f);
            avatar.localCamera = head.AddComponent<Camera>();
            PlayerAvatar.instance = avatar;
            return avatar;
        }
    }
}
