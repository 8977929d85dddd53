/*
 * Exercises the patcher that rewrites an old MCZombieMod.dll found under the plugin folder. Each
 * test uses Mono.Cecil to build a small assembly whose methods call members that the current game
 * or REPOLib no longer has. The test then runs Patcher.Initialize over a fresh plugin directory,
 * loads the rewritten bytes and calls each method through reflection to show that it now reaches a
 * current member. Further cases cover a second run, a DLL with nothing to rewrite and a file that
 * is not an assembly. For these, the tests check the log, check that untouched files keep their
 * bytes and check that they get no backup.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Photon.Pun;
using REPOLib.Modules;
using SelteVik.MCZombieCompat;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace MCZombieCompat.Tests
{
    public class PatcherTests
    {
        public PatcherTests()
        {
            Host.NewScene();
            // Each test gets a new GUID-named plugin folder, which keeps its DLLs and .ctbak
            // backups apart from those of every other test.
            Paths.PluginPath = Directory.CreateDirectory(Path.Combine(Host.Root, "plugins-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        // An MCZombieMod.dll built against the old API: each method calls a member that the current
        // game or REPOLib no longer has.
        private static string WriteOldMod(string fileName)
        {
            // Version 1.0. All methods go on one public abstract sealed type, OldMod.OldCalls,
            // which C# treats as a static class and which Load looks up by that name.
            AssemblyDefinition assembly = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("MCZombieMod", new Version(1, 0)), "MCZombieMod", ModuleKind.Dll);
            ModuleDefinition module = assembly.MainModule;
            TypeDefinition calls = new TypeDefinition("OldMod", "OldCalls", Mono.Cecil.TypeAttributes.Public | Mono.Cecil.TypeAttributes.Abstract | Mono.Cecil.TypeAttributes.Sealed, module.TypeSystem.Object);
            module.Types.Add(calls);
            // T imports a runtime type into the module so that instructions in the new assembly
            // can refer to it.
            TypeReference T(Type type) => module.ImportReference(type);
            // Old builds a bare member reference from a name and a signature without checking that
            // the member exists. This is how the written DLL can name members the current
            // assemblies lack. HasThis marks instance methods.
            MethodReference Old(Type owner, string name, TypeReference result, bool instance, params TypeReference[] parameters)
            {
                MethodReference method = new MethodReference(name, result, T(owner)) { HasThis = instance };
                foreach (TypeReference parameter in parameters) method.Parameters.Add(new ParameterDefinition(parameter));
                return method;
            }
            // Add makes a public static method that loads every parameter in order, then appends
            // body and a final ret. The body therefore starts with all arguments already on the
            // stack.
            void Add(string name, TypeReference result, TypeReference[] parameters, params Instruction[] body)
            {
                MethodDefinition method = new MethodDefinition(name, Mono.Cecil.MethodAttributes.Public | Mono.Cecil.MethodAttributes.Static, result);
                foreach (TypeReference parameter in parameters) method.Parameters.Add(new ParameterDefinition(parameter));
                for (int i = 0; i < parameters.Length; i++) method.Body.Instructions.Add(Instruction.Create(OpCodes.Ldarg, method.Parameters[i]));
                foreach (Instruction instruction in body) method.Body.Instructions.Add(instruction);
                method.Body.Instructions.Add(Instruction.Create(OpCodes.Ret));
                calls.Methods.Add(method);
            }
            TypeReference v3 = T(typeof(Vector3)), rot = T(typeof(Quaternion)), go = T(typeof(GameObject)), none = module.TypeSystem.Void;
            // After the id, position and rotation, the body pushes 0 as the byte and null as the
            // object array. That makes the five arguments of the SpawnNetworkPrefab overload being
            // called.
            Add("Spawn", go, new[] { module.TypeSystem.String, v3, rot }, Instruction.Create(OpCodes.Ldc_I4_0), Instruction.Create(OpCodes.Ldnull),
                Instruction.Create(OpCodes.Call, Old(typeof(NetworkPrefabs), "SpawnNetworkPrefab", go, false, module.TypeSystem.String, v3, rot, module.TypeSystem.Byte, new ArrayType(module.TypeSystem.Object))));
            Add("SpawnValuable", go, new[] { T(typeof(ValuableObject)), v3, rot },
                Instruction.Create(OpCodes.Call, Old(typeof(Valuables), "SpawnValuable", go, false, T(typeof(ValuableObject)), v3, rot)));
            Add("Register", none, new[] { go }, Instruction.Create(OpCodes.Call, Old(typeof(NetworkPrefabs), "RegisterNetworkPrefab", none, false, go)));
            // Warp is an instance call, so the agent argument is the receiver and the position is
            // its one argument.
            Add("Warp", none, new[] { T(typeof(EnemyNavMeshAgent)), v3 }, Instruction.Create(OpCodes.Callvirt, Old(typeof(EnemyNavMeshAgent), "Warp", none, true, v3)));
            // A short branch over a Warp call site, 127 bytes before the rewrite adds its Boolean.
            Instruction skipped = Instruction.Create(OpCodes.Pop);
            // Brfalse_S pops the Boolean, which is the last argument, and jumps to skipped when it
            // is false. On the other path, Warp consumes the agent and the position, and ldarg.0
            // and ldarg.1 push them again. Both paths therefore reach skipped with two values,
            // which the two pops clear. The 120 nops keep the target just inside the one-byte
            // branch range, and the test later shows that the branch still lands correctly after
            // the rewrite.
            Add("WarpIf", none, new[] { T(typeof(EnemyNavMeshAgent)), v3, module.TypeSystem.Boolean }, new[] { Instruction.Create(OpCodes.Brfalse_S, skipped),
                Instruction.Create(OpCodes.Callvirt, Old(typeof(EnemyNavMeshAgent), "Warp", none, true, v3)), Instruction.Create(OpCodes.Ldarg_0), Instruction.Create(OpCodes.Ldarg_1) }
                .Concat(Enumerable.Range(0, 120).Select(_ => Instruction.Create(OpCodes.Nop))).Concat(new[] { skipped, Instruction.Create(OpCodes.Pop) }).ToArray());
            // Release calls ReleaseObject with a single float on the grabber.
            Add("Release", none, new[] { T(typeof(PhysGrabber)), module.TypeSystem.Single }, Instruction.Create(OpCodes.Callvirt, Old(typeof(PhysGrabber), "ReleaseObject", none, true, module.TypeSystem.Single)));
            // CameraOf loads a field instead of calling a method, so it covers field accesses in
            // the rewrite. The test expects it to yield the avatar's localCamera transform.
            Add("CameraOf", T(typeof(Transform)), new[] { T(typeof(PlayerAvatar)) }, Instruction.Create(OpCodes.Ldfld, new FieldReference("localCameraTransform", T(typeof(Transform)), T(typeof(PlayerAvatar)))));
            // The DLL goes into a Mods subfolder, so the patcher has to find DLLs below the plugin
            // path and not only directly in it.
            string path = Path.Combine(Directory.CreateDirectory(Path.Combine(Paths.PluginPath, "Mods")).FullName, fileName);
            assembly.Write(path);
            return path;
        }

        /// <summary>
        /// Loading from bytes gives each test its own copy of the rewritten assembly, even though
        /// every test writes one with the same name and version.
        /// </summary>
        private static Type Load(string path) => Assembly.Load(File.ReadAllBytes(path)).GetType("OldMod.OldCalls");

        private static object Call(Type calls, string method, params object[] args) => calls.GetMethod(method).Invoke(null, args);

        [Fact]
        public void Old_mod_is_rewritten_on_disk_and_its_calls_reach_the_current_members()
        {
            string path = WriteOldMod("MCZombieMod.dll");
            byte[] original = File.ReadAllBytes(path);

            Patcher.Initialize();

            // Seven call sites means one each in Spawn, SpawnValuable, Register, Warp, WarpIf,
            // Release and CameraOf.
            Assert.Contains("MCZombieMod.dll: 7 legacy call site(s) rewritten (backup: MCZombieMod.dll.ctbak).", Host.Log);
            // The backup holds exactly the bytes from before the rewrite.
            Assert.Equal(original, File.ReadAllBytes(path + ".ctbak"));
            Type calls = Load(path);

            GameObject prefab = new GameObject("Patched Crate");
            prefab.AddComponent<ValuableObject>();
            // Register must reach the current registration, after which REPOLib knows the prefab
            // by its object name.
            Call(calls, "Register", prefab);
            Assert.NotNull(NetworkPrefabs.GetNetworkPrefabRef("Patched Crate"));
            // The rewritten spawn must pass the position through, so x = 4 ends up on the clone.
            GameObject spawned = (GameObject)Call(calls, "Spawn", "Patched Crate", new Vector3(4f, 0f, 0f), Quaternion.identity);
            Assert.Equal("Patched Crate(Clone)", spawned.name);
            Assert.Equal(4f, spawned.transform.position.x);
            GameObject valuable = (GameObject)Call(calls, "SpawnValuable", prefab.GetComponent<ValuableObject>(), new Vector3(0f, 5f, 0f), Quaternion.identity);
            Assert.Equal(5f, valuable.transform.position.y);

            EnemyNavMeshAgent agent = new GameObject("Agent").AddComponent<EnemyNavMeshAgent>();
            agent.Agent = agent.gameObject.AddComponent<NavMeshAgent>();
            Call(calls, "Warp", agent, new Vector3(7f, 0f, 0f));
            Assert.Equal(7f, agent.transform.position.x);
            // With false the branch skips Warp, so x stays at 7 from the previous call. With true
            // the agent moves on to 9.
            Call(calls, "WarpIf", agent, new Vector3(8f, 0f, 0f), false);
            Assert.Equal(7f, agent.transform.position.x);
            Call(calls, "WarpIf", agent, new Vector3(9f, 0f, 0f), true);
            Assert.Equal(9f, agent.transform.position.x);

            PhysGrabber grabber = new GameObject("Grabber").AddComponent<PhysGrabber>();
            // The grabber holds an object that lists it among its grabbers, so the release has
            // something to drop and grabbedPhysGrabObject ends up null.
            grabber.grabbedPhysGrabObject = new GameObject("Held").AddComponent<PhysGrabObject>();
            grabber.grabbedPhysGrabObject.playerGrabbing.Add(grabber);
            Call(calls, "Release", grabber, 1f);
            Assert.Null(grabber.grabbedPhysGrabObject);

            PlayerAvatar avatar = Host.LocalPlayer();
            Assert.Same(avatar.localCamera.transform, Call(calls, "CameraOf", avatar));
        }

        [Fact]
        public void Second_start_touches_nothing_and_a_dll_without_old_calls_or_unreadable_is_left_as_it_was()
        {
            string patched = WriteOldMod("MCZombieMod.dll");
            // After the first run, the test keeps the rewritten bytes and the backup. The second
            // run must report the file as already patched and change neither of them, so the
            // backup is never overwritten with rewritten code.
            Patcher.Initialize();
            byte[] once = File.ReadAllBytes(patched);
            byte[] backup = File.ReadAllBytes(patched + ".ctbak");
            Patcher.Initialize();
            Assert.Contains("MCZombieMod.dll: already patched.", Host.Log);
            Assert.Equal(once, File.ReadAllBytes(patched));
            Assert.Equal(backup, File.ReadAllBytes(patched + ".ctbak"));

            // A current build of PaintedUtils has nothing to rewrite. A text file named
            // MCZombieMod.dll in another subfolder cannot be read as an assembly.
            string current = Path.Combine(Paths.PluginPath, "PaintedUtils.dll");
            File.Copy(typeof(PaintedUtils.PaintedUtils).Assembly.Location, current);
            string broken = Path.Combine(Directory.CreateDirectory(Path.Combine(Paths.PluginPath, "Broken")).FullName, "MCZombieMod.dll");
            File.WriteAllText(broken, "not an assembly");
            Patcher.Initialize();
            Assert.Contains("PaintedUtils.dll: no legacy call sites found, left untouched.", Host.Log);
            // Neither file changes and neither gets a .ctbak beside it.
            Assert.Equal(File.ReadAllBytes(typeof(PaintedUtils.PaintedUtils).Assembly.Location), File.ReadAllBytes(current));
            Assert.False(File.Exists(current + ".ctbak"));
            Assert.Contains("MCZombieMod.dll: rewrite failed, file left untouched", Host.Log);
            Assert.Equal("not an assembly", File.ReadAllText(broken));
            Assert.False(File.Exists(broken + ".ctbak"));
        }

        [Fact]
        public void Rewritten_spawn_by_id_looks_up_bare_then_items_then_valuables_and_misses_give_null()
        {
            string path = WriteOldMod("MCZombieMod.dll");
            Patcher.Initialize();
            Type calls = Load(path);
            // After this registration, Gem exists bare, Crate exists under both Items/ and
            // Valuables/, and Orb exists only under Valuables/.
            foreach (string id in new[] { "Gem", "Items/Gem", "Items/Crate", "Valuables/Crate", "Valuables/Orb" })
                NetworkPrefabs.RegisterNetworkPrefab(new GameObject(id));
            GameObject Spawn(string id) => (GameObject)Call(calls, "Spawn", id, new Vector3(), Quaternion.identity);

            // The lookup tries the bare id, then Items/, then Valuables/. So "Crate" resolves to
            // Items/Crate even though Valuables/Crate also exists.
            Assert.Equal("Gem(Clone)", Spawn("Gem").name);
            Assert.Equal("Items/Crate(Clone)", Spawn("Crate").name);
            Assert.Equal("Valuables/Orb(Clone)", Spawn("Orb").name);
            // A miss under all three names returns null and logs a warning that names the id.
            Assert.Null(Spawn("Nothing"));
            Assert.Contains("[MCZombieLegacyCompat] Network prefab not registered: Nothing", Host.Log);
            int warnings = Host.Count(Host.Log, "Network prefab not registered");
            // The empty id also gives null, but it adds no further warning.
            Assert.Null(Spawn(""));
            Assert.Equal(warnings, Host.Count(Host.Log, "Network prefab not registered"));
        }
    }
}
