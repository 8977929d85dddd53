// The host's part, which the game and BepInEx do in real life: lays out a game folder, runs the
// preloader patcher, loads the plugins as the chainloader does, opens a level and runs its frames.
// Usage: dotnet run --project example -- ["Level - Minecraft Village"] [seconds]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using SelteVik.MCZombieCompat;
using UnityEngine;

string levelName = args.Length > 0 ? args[0] : "Level - Minecraft Village";
float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 30f;

// Game folder: plugins (fresh each start), config (kept between starts), the loader's core folder and the game's managed folder.
string game = Path.Combine(AppContext.BaseDirectory, "game");
if (Directory.Exists(Path.Combine(game, "BepInEx", "plugins"))) Directory.Delete(Path.Combine(game, "BepInEx", "plugins"), true);
Paths.PluginPath = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins")).FullName;
Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config")).FullName;
Paths.BepInExAssemblyDirectory = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "core")).FullName;
Paths.ManagedPath = Directory.CreateDirectory(Path.Combine(game, "REPO_Data", "Managed")).FullName;
foreach (string plugin in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "plugins"), "*.dll"))
    File.Copy(plugin, Path.Combine(Paths.PluginPath, Path.GetFileName(plugin)));
foreach (string core in new[] { "BepInEx", "0Harmony", "Mono.Cecil" })
    File.Copy(Path.Combine(AppContext.BaseDirectory, core + ".dll"), Path.Combine(Paths.BepInExAssemblyDirectory, core + ".dll"), true);
foreach (string managed in new[] { "UnityEngine", "Assembly-CSharp", "PhotonUnityNetworking" })
    File.Copy(Path.Combine(AppContext.BaseDirectory, managed + ".dll"), Path.Combine(Paths.ManagedPath, managed + ".dll"), true);

// Preloader: patchers run before any plugin assembly is loaded.
Patcher.Initialize();

// Chainloader: load every plugin assembly, then add each plugin in dependency order, then by GUID.
List<Type> plugins = new List<Type>();
foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
{
    Type[] types;
    try { types = Assembly.LoadFrom(path).GetTypes(); }
    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
    plugins.AddRange(types.Where(t => t.GetCustomAttribute<BepInPlugin>() != null));
}
plugins = plugins.OrderBy(t => t.GetCustomAttribute<BepInPlugin>().GUID, StringComparer.Ordinal).ToList();
List<Type> ordered = new List<Type>();
void Visit(Type plugin)
{
    if (ordered.Contains(plugin)) return;
    foreach (BepInDependency dependency in plugin.GetCustomAttributes<BepInDependency>())
    {
        Type needed = plugins.FirstOrDefault(p => p.GetCustomAttribute<BepInPlugin>().GUID == dependency.DependencyGUID);
        if (needed != null) Visit(needed);
    }
    ordered.Add(plugin);
}
plugins.ForEach(Visit);
GameObject manager = new GameObject("BepInEx_Manager");
foreach (Type plugin in ordered)
{
    BepInPlugin info = plugin.GetCustomAttribute<BepInPlugin>();
    Console.WriteLine("[Info:BepInEx] Loading [" + info.Name + " " + info.Version + "]");
    try { manager.AddComponent(plugin); }
    catch (Exception e) { Console.WriteLine("[Error:BepInEx] Error loading [" + info.Name + "]: " + e); }
}

// The game: a generated level with a director, a local player, level points and enemies of two tiers.
GameObject world = new GameObject("Level");
world.AddComponent<GameManager>();
world.AddComponent<LevelGenerator>().Generated = true;
RunManager run = world.AddComponent<RunManager>();
run.levelCurrent = (Level)ScriptableObject.CreateInstance(typeof(Level));
run.levelCurrent.name = levelName;
EnemyDirector director = world.AddComponent<EnemyDirector>();

GameObject player = new GameObject("Player");
PlayerAvatar avatar = player.AddComponent<PlayerAvatar>();
avatar.isLocal = true;
PlayerAvatar.instance = avatar;
GameObject head = new GameObject("Camera");
head.transform.parent = player.transform;
avatar.localCamera = head.AddComponent<Camera>();

for (int i = 0; i < 4; i++)
    new GameObject("Level Point " + i).AddComponent<LevelPoint>().transform.position = new Vector3(i * 15f, 0f, 5f);

foreach ((string name, int difficulty, float x) in new[] { ("Gnome", 0, 10f), ("Bowtie", 1, 14f), ("Hidden", 1, 44f) })
{
    EnemyParent enemy = new GameObject("Enemy - " + name).AddComponent<EnemyParent>();
    enemy.enemyName = name;
    enemy.difficulty = difficulty;
    enemy.transform.position = new Vector3(x, 0f, 0f);
    director.enemiesSpawned.Add(enemy);
}

GameObject puke = new GameObject("Puke Effect");
GameObject particles = new GameObject("Particles");
particles.transform.parent = puke.transform;
puke.AddComponent<SemiPuke>().BaseParticlesTransform = particles.transform;
EngineHost.LoadAssetBundle("game", puke);

Console.WriteLine("[Info:Game] Level '" + levelName + "' open; running " + seconds + " s.");
EngineHost.Run(seconds);
Console.WriteLine("[Info:Game] Enemies in the scene: " + string.Join(", ",
    UnityEngine.Object.FindObjectsOfType(typeof(EnemyParent)).Cast<EnemyParent>().Select(e => e.enemyName + " at " + e.transform.position)));
