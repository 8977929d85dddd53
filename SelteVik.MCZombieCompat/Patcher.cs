/*
 * Rewrites the two target DLLs on disk at BepInEx preloader time so that calls and field reads
 * aimed at members that no longer exist use working replacements. Initialize loads a shims module
 * from an embedded resource. It then finds every copy of each target under the plugin folder and
 * hands each one to PatchFile. PatchFile reads the file into memory and runs LegacyRewriter, which
 * walks every method body and swaps each unresolvable call or field access it recognises for an
 * existing overload, a field-plus-getter sequence, or a method copied from the shims module. When
 * at least one site changed, a marker type is added, the module is serialized, a backup is taken
 * if none exists, and the file is overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace SelteVik.MCZombieCompat
{
    // Runs at preloader time. Rewrites MCZombieMod.dll and PaintedUtils.dll on disk:
    // call sites of API members that no longer exist are redirected to forwarding shims.
    // The original assemblies are backed up once as <name>.ctbak before the rewrite is written.
    public static class Patcher
    {
        /// <summary>
        /// Each name is used as an exact search pattern over the plugin folder and all its
        /// subfolders, so every copy found in any subfolder is patched separately.
        /// </summary>
        private static readonly string[] Targets = { "MCZombieMod.dll", "PaintedUtils.dll" };
        private static readonly ManualLogSource Log = Logger.CreateLogSource("MCZombieLegacyCompat.Patcher");

        /// <summary>
        /// An empty list means BepInEx hands no assembly to Patch, so all the work happens against
        /// files on disk from Initialize.
        /// </summary>
        public static IEnumerable<string> TargetDLLs { get { return new string[0]; } }
        public static void Patch(AssemblyDefinition assembly) { /* unused: see Initialize() */ }

        public static void Initialize()
        {
            try
            {
                // The shims module is loaded once and shared by every target; an exception here
                // reaches the outer catch before any file is processed, while per-file failures
                // are caught inside PatchFile.
                ModuleDefinition shims = LoadShims();
                foreach (string target in Targets)
                {
                    string[] found = Directory.GetFiles(Paths.PluginPath, target, SearchOption.AllDirectories);
                    foreach (string path in found)
                    {
                        PatchFile(path, shims);
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError("Patcher failed: " + e);
            }
        }

        private static void PatchFile(string path, ModuleDefinition shims)
        {
            try
            {
                // The file is read fully into a MemoryStream, so the module keeps no handle on the
                // path and the same file can be copied and overwritten further down.
                using (DefaultAssemblyResolver resolver = CreateResolver())
                using (MemoryStream input = new MemoryStream(File.ReadAllBytes(path)))
                using (ModuleDefinition module = ModuleDefinition.ReadModule(input, new ReaderParameters { AssemblyResolver = resolver, ReadingMode = ReadingMode.Immediate }))
                {
                    // The marker check comes first so a rewritten file is not rewritten again;
                    // because the marker is only added when something changed, a file with zero
                    // rewrites is examined again on every run.
                    if (LegacyRewriter.IsPatched(module))
                    {
                        Log.LogInfo(Path.GetFileName(path) + ": already patched.");
                        return;
                    }

                    List<string> changes = new List<string>();
                    // changes.Add is the rewriter's log callback, collecting one line per
                    // rewritten site for the debug output printed after the write.
                    int count = new LegacyRewriter(module, shims, changes.Add).Rewrite();
                    if (count == 0)
                    {
                        Log.LogInfo(Path.GetFileName(path) + ": no legacy call sites found, left untouched.");
                        return;
                    }
                    // Serializing to memory before the backup and overwrite means an exception
                    // from Write stops the process before anything on disk is touched.
                    MemoryStream output = new MemoryStream();
                    module.Write(output);
                    string backup = path + ".ctbak";
                    // An existing .ctbak is kept rather than replaced, so it still holds the file
                    // as it was when that backup was first made.
                    if (!File.Exists(backup))
                    {
                        File.Copy(path, backup);
                    }
                    File.WriteAllBytes(path, output.ToArray());
                    Log.LogInfo(Path.GetFileName(path) + ": " + count + " legacy call site(s) rewritten (backup: " + Path.GetFileName(backup) + ").");
                    foreach (string change in changes)
                    {
                        Log.LogDebug(change);
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError(Path.GetFileName(path) + ": rewrite failed, file left untouched: " + e);
            }
        }

        /// <summary>
        /// The game's managed folder, BepInEx's core folder, the plugin root and every plugin
        /// subfolder are searched. If a referenced assembly still cannot be found, Resolves counts
        /// its members as missing.
        /// </summary>
        private static DefaultAssemblyResolver CreateResolver()
        {
            DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(Paths.ManagedPath);
            resolver.AddSearchDirectory(Paths.BepInExAssemblyDirectory);
            resolver.AddSearchDirectory(Paths.PluginPath);
            foreach (string dir in Directory.GetDirectories(Paths.PluginPath, "*", SearchOption.AllDirectories))
            {
                resolver.AddSearchDirectory(dir);
            }
            return resolver;
        }

        /// <summary>
        /// The resource is copied into its own MemoryStream and read in Immediate mode, so the
        /// module is fully loaded before the resource stream is disposed when the using ends.
        /// </summary>
        private static ModuleDefinition LoadShims()
        {
            using (Stream resource = typeof(Patcher).Assembly.GetManifestResourceStream("MCZombieCompatShims.dll"))
            {
                MemoryStream copy = new MemoryStream();
                resource.CopyTo(copy);
                copy.Position = 0;
                return ModuleDefinition.ReadModule(copy, new ReaderParameters { ReadingMode = ReadingMode.Immediate });
            }
        }
    }

    // Rewrites every method body. A call site or field access whose target no longer resolves
    // is redirected to the equivalent member, or to a shim copied from MCZombieCompatShims.
    internal sealed class LegacyRewriter
    {
        /// <summary>
        /// IsPatched compares against this name, so it must equal the namespace and name given to
        /// the marker type created in Rewrite.
        /// </summary>
        internal const string MarkerTypeName = "SelteVik.MCZombieCompat.PatchedMarker";
        /// <summary>
        /// The type is looked up in the shims module; its methods are copied into a separate host
        /// type in the target module.
        /// </summary>
        private const string ShimTypeName = "SelteVik.MCZombieCompat.Shims.PaintedUtilsShims";

        private readonly ModuleDefinition _module;
        private readonly ModuleDefinition _shims;
        private readonly Action<string> _log;
        /// <summary>
        /// The host type is created on the first shim copy, so a module that needs no shim gets no
        /// extra type.
        /// </summary>
        private TypeDefinition _shimHost;
        /// <summary>
        /// Keyed by shim name, so each shim is copied at most once per module and every redirected
        /// site calls that same copy.
        /// </summary>
        private readonly Dictionary<string, MethodDefinition> _copiedShims = new Dictionary<string, MethodDefinition>();

        internal LegacyRewriter(ModuleDefinition module, ModuleDefinition shims, Action<string> log)
        {
            _module = module;
            _shims = shims;
            _log = log;
        }

        internal static bool IsPatched(ModuleDefinition module)
        {
            // Only top-level types are checked, which matches where Rewrite adds the marker.
            return module.Types.Any(t => t.FullName == MarkerTypeName);
        }

        internal int Rewrite()
        {
            int changed = 0;
            // GetTypes includes nested types. The list is snapshotted because shim copying adds a
            // host type to the module during the loop.
            foreach (TypeDefinition type in _module.GetTypes().ToList())
            {
                foreach (MethodDefinition method in type.Methods.Where(m => m.HasBody).ToList())
                {
                    changed += RewriteMethod(method);
                }
            }
            // The return value is the total number of rewritten sites across all methods;
            // PatchFile treats zero as nothing to write.
            if (changed > 0)
            {
                _module.Types.Add(new TypeDefinition("SelteVik.MCZombieCompat", "PatchedMarker", TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed, _module.TypeSystem.Object));
            }
            return changed;
        }

        private int RewriteMethod(MethodDefinition method)
        {
            int changed = 0;
            ILProcessor il = method.Body.GetILProcessor();
            // The instruction list is snapshotted because ReplaceWith inserts instructions; the
            // inserted ones are not visited again.
            foreach (Instruction ins in method.Body.Instructions.ToList())
            {
                MethodReference mref = ins.Operand as MethodReference;
                // MethodDefinitions belong to this module, so they exist by construction. Only
                // references that fail to resolve are candidates, and a candidate no rule matches
                // is left as is and not counted.
                if (mref != null && !(mref is MethodDefinition) && !Resolves(mref))
                {
                    if (TryRewriteCall(method, il, ins, mref))
                    {
                        changed++;
                        _log("  " + method.DeclaringType.Name + "::" + method.Name + " -> " + mref.DeclaringType.Name + "." + mref.Name);
                    }
                    continue;
                }
                FieldReference fref = ins.Operand as FieldReference;
                if (fref != null && !(fref is FieldDefinition) && !Resolves(fref))
                {
                    if (TryRewriteField(il, ins, fref))
                    {
                        changed++;
                        _log("  " + method.DeclaringType.Name + "::" + method.Name + " -> " + fref.DeclaringType.Name + "." + fref.Name);
                    }
                }
            }
            return changed;
        }

        // ---- call-site rewrites ----------------------------------------------------------

        private bool TryRewriteCall(MethodDefinition method, ILProcessor il, Instruction ins, MethodReference mref)
        {
            // The checks below compare full names, so the first two rules only match these type
            // names as written, with no namespace.
            string declaring = mref.DeclaringType.FullName;
            string[] parameters = mref.Parameters.Select(p => p.ParameterType.FullName).ToArray();

            // EnemyNavMeshAgent.Warp(Vector3) no longer exists; the overload taking an extra
            // Boolean is called with false.
            if (declaring == "EnemyNavMeshAgent" && mref.Name == "Warp" && parameters.Length == 1)
            {
                // FindMethod needs an overload with exactly (Vector3, Boolean); if none exists the
                // site is left unchanged. Otherwise the original arguments stay on the stack and
                // false is pushed after them.
                MethodReference warp = FindMethod(mref.DeclaringType, "Warp", "UnityEngine.Vector3", "System.Boolean");
                if (warp == null) return false;
                ReplaceWith(il, ins,
                    il.Create(OpCodes.Ldc_I4_0), // extra Boolean argument: false
                    il.Create(ins.OpCode, warp));
                return true;
            }
            // PhysGrabber.ReleaseObject(Single) no longer exists; the overload takes an Int32
            // first, which is passed as -1.
            if (declaring == "PhysGrabber" && mref.Name == "ReleaseObject" && parameters.Length == 1 && parameters[0] == "System.Single")
            {
                MethodReference releaseObject = FindMethod(mref.DeclaringType, "ReleaseObject", "System.Int32", "System.Single");
                if (releaseObject == null) return false;
                // The new Int32 has to come before the Single, which is already on top of the
                // stack. For an instance call the stack goes [obj, f] -> [obj] -> [obj, -1] ->
                // [obj, -1, f].
                VariableDefinition local = new VariableDefinition(_module.TypeSystem.Single);
                method.Body.Variables.Add(local);
                method.Body.InitLocals = true;
                ReplaceWith(il, ins,
                    il.Create(OpCodes.Stloc, local),              // pop the arg in its original slot
                    il.Create(OpCodes.Ldc_I4_M1),                 // first argument = -1
                    il.Create(OpCodes.Ldloc, local),              // original Single argument
                    il.Create(ins.OpCode, releaseObject));
                return true;
            }

            // NetworkPrefabs.SpawnNetworkPrefab(string, ...) with five parameters no longer exists.
            if (declaring == "REPOLib.Modules.NetworkPrefabs" && mref.Name == "SpawnNetworkPrefab" && parameters.Length == 5 && parameters[0] == "System.String")
            {
                // The original arguments are already on the stack and the call simply targets the
                // copied shim, so the shim's parameter list must match the missing method's stack
                // layout.
                return RedirectToShim(il, ins, "SpawnNetworkPrefabById");
            }
            // Valuables.SpawnValuable(ValuableObject, ...) with three parameters no longer exists.
            if (declaring == "REPOLib.Modules.Valuables" && mref.Name == "SpawnValuable" && parameters.Length == 3 && parameters[0] == "ValuableObject")
            {
                return RedirectToShim(il, ins, "SpawnValuableObject");
            }
            // Only the void-returning RegisterNetworkPrefab overload is redirected.
            if (declaring == "REPOLib.Modules.NetworkPrefabs" && mref.Name == "RegisterNetworkPrefab" && parameters.Length == 1 && mref.ReturnType.FullName == "System.Void")
            {
                return RedirectToShim(il, ins, "RegisterNetworkPrefab");
            }
            return false;
        }

        private bool TryRewriteField(ILProcessor il, Instruction ins, FieldReference fref)
        {
            // PlayerAvatar.localCameraTransform no longer exists; the Transform is obtained
            // from the localCamera field through the inherited Component.get_transform.
            if (fref.DeclaringType.FullName == "PlayerAvatar" && fref.Name == "localCameraTransform" && ins.OpCode == OpCodes.Ldfld)
            {
                // The PlayerAvatar instance the original ldfld would have consumed is still on the
                // stack. Loading localCamera from it and calling get_transform leaves a single
                // Transform, the same stack effect as the old field load.
                FieldDefinition localCamera = fref.DeclaringType.Resolve()?.Fields.FirstOrDefault(f => f.Name == "localCamera");
                if (localCamera == null) return false;
                // The search starts at localCamera's type and walks up its base types until it
                // reaches UnityEngine.Component.
                MethodDefinition getTransform = FindInHierarchy(localCamera.FieldType.Resolve(), "UnityEngine.Component", "get_transform");
                if (getTransform == null) return false;
                ReplaceWith(il, ins,
                    il.Create(OpCodes.Ldfld, _module.ImportReference(localCamera)),
                    il.Create(OpCodes.Callvirt, _module.ImportReference(getTransform)));
                return true;
            }
            return false;
        }

        // ---- helpers ---------------------------------------------------------------------

        // The original instruction takes the first replacement's opcode and operand, so
        // branches to it stay valid; the remaining replacement instructions are chained after.
        private static void ReplaceWith(ILProcessor il, Instruction ins, params Instruction[] replacement)
        {
            // The original instruction object is reused rather than removed, so branch targets and
            // exception-handler boundaries that point at it keep pointing at the start of the
            // replacement sequence. Short branches are widened first and shortened again after, so
            // the inserted bytes cannot push a branch offset out of its short range.
            il.Body.SimplifyMacros();
            // replacement[0] only serves as a template; its opcode and operand are copied into the
            // original instruction, and that template object is never inserted.
            ins.OpCode = replacement[0].OpCode;
            ins.Operand = replacement[0].Operand;
            Instruction previous = ins;
            // Each later instruction goes after the previously inserted one, so the sequence keeps
            // its given order.
            for (int i = 1; i < replacement.Length; i++)
            {
                il.InsertAfter(previous, replacement[i]);
                previous = replacement[i];
            }
            // Simplify and optimize run once per rewritten site, so offsets and short branch forms
            // are recomputed after each insertion.
            il.Body.OptimizeMacros();
        }

        private bool RedirectToShim(ILProcessor il, Instruction ins, string shimName)
        {
            MethodDefinition shim = GetOrCopyShim(shimName);
            if (shim == null) return false;
            // Whatever call opcode the site used is replaced by a plain call to the copied method.
            ins.OpCode = OpCodes.Call;
            ins.Operand = shim;
            return true;
        }

        private MethodReference FindMethod(TypeReference owner, string name, params string[] parameterTypes)
        {
            // Returns null when the type cannot be resolved or no method has these parameter type
            // names in this exact order; return types are not compared.
            TypeDefinition type = owner.Resolve();
            MethodDefinition candidate = type?.Methods.FirstOrDefault(m =>
                m.Name == name && m.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(parameterTypes));
            return candidate == null ? null : _module.ImportReference(candidate);
        }

        /// <summary>
        /// Once the named type is reached its parameterless method is returned, or null, without
        /// searching further; null is also returned if the base chain ends first.
        /// </summary>
        private static MethodDefinition FindInHierarchy(TypeDefinition type, string declaringType, string name)
        {
            while (type != null)
            {
                if (type.FullName == declaringType)
                {
                    return type.Methods.FirstOrDefault(m => m.Name == name && !m.HasParameters);
                }
                type = type.BaseType?.Resolve();
            }
            return null;
        }

        /// <summary>
        /// A resolution exception, such as an unfindable assembly, counts as unresolved, while
        /// operands that are neither methods nor fields count as resolved.
        /// </summary>
        private static bool Resolves(MemberReference member)
        {
            try
            {
                MethodReference method = member as MethodReference;
                if (method != null) return method.Resolve() != null;
                FieldReference field = member as FieldReference;
                if (field != null) return field.Resolve() != null;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // ---- shim transplantation --------------------------------------------------------

        private MethodDefinition GetOrCopyShim(string name)
        {
            MethodDefinition copied;
            if (_copiedShims.TryGetValue(name, out copied)) return copied;

            // A missing shim type or method yields null, and the caller leaves the site unchanged;
            // methods are matched by name only, so the first overload with that name is taken.
            TypeDefinition shimType = _shims.GetType(ShimTypeName);
            MethodDefinition source = shimType?.Methods.FirstOrDefault(m => m.Name == name);
            if (source == null) return null;

            if (_shimHost == null)
            {
                // Public, abstract and sealed gives the host the shape of a static class; it
                // shares the marker's namespace.
                _shimHost = new TypeDefinition("SelteVik.MCZombieCompat", "PaintedUtilsShims", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.AutoLayout | TypeAttributes.AnsiClass | TypeAttributes.BeforeFieldInit | TypeAttributes.Sealed, _module.TypeSystem.Object);
                _module.Types.Add(_shimHost);
            }
            MethodDefinition copy = CopyMethod(source);
            _shimHost.Methods.Add(copy);
            _copiedShims[name] = copy;
            return copy;
        }

        private MethodDefinition CopyMethod(MethodDefinition src)
        {
            // Return, parameter and local types are imported into the target module, so the copy's
            // signatures point at the target module's references rather than the shims module.
            MethodDefinition copy = new MethodDefinition(src.Name, src.Attributes, _module.ImportReference(src.ReturnType));
            Dictionary<ParameterDefinition, ParameterDefinition> paramMap = new Dictionary<ParameterDefinition, ParameterDefinition>();
            foreach (ParameterDefinition p in src.Parameters)
            {
                ParameterDefinition cp = new ParameterDefinition(p.Name, p.Attributes, _module.ImportReference(p.ParameterType));
                copy.Parameters.Add(cp);
                paramMap[p] = cp;
            }
            Dictionary<VariableDefinition, VariableDefinition> varMap = new Dictionary<VariableDefinition, VariableDefinition>();
            foreach (VariableDefinition v in src.Body.Variables)
            {
                VariableDefinition cv = new VariableDefinition(_module.ImportReference(v.VariableType));
                copy.Body.Variables.Add(cv);
                varMap[v] = cv;
            }
            copy.Body.InitLocals = src.Body.InitLocals;
            copy.Body.MaxStackSize = src.Body.MaxStackSize;

            // Two passes are needed: the first creates one placeholder per source instruction, so
            // branch targets later in the body already exist when operands are mapped in the
            // second.
            Dictionary<Instruction, Instruction> insMap = new Dictionary<Instruction, Instruction>();
            foreach (Instruction ins in src.Body.Instructions)
            {
                // Instruction.Create(OpCode) only accepts opcodes without an operand, so the copy
                // starts as Nop and gets its real opcode afterwards, with the operand filled in
                // the next pass.
                Instruction ni = Instruction.Create(OpCodes.Nop);
                ni.OpCode = ins.OpCode;
                insMap[ins] = ni;
                copy.Body.Instructions.Add(ni);
            }
            foreach (Instruction ins in src.Body.Instructions)
            {
                Instruction ni = insMap[ins];
                // Branch targets, switch tables, locals and parameters are remapped to the copy's
                // own objects; member and type references are imported into the target module.
                switch (ins.Operand)
                {
                    case Instruction target:
                        ni.Operand = insMap[target];
                        break;
                    case Instruction[] targets:
                        ni.Operand = targets.Select(t => insMap[t]).ToArray();
                        break;
                    case VariableDefinition v:
                        ni.Operand = varMap[v];
                        break;
                    case ParameterDefinition p:
                        ni.Operand = paramMap[p];
                        break;
                    case MethodReference mr:
                        ni.Operand = _module.ImportReference(mr);
                        break;
                    case FieldReference fr:
                        ni.Operand = _module.ImportReference(fr);
                        break;
                    case TypeReference tr:
                        ni.Operand = _module.ImportReference(tr);
                        break;
                    default:
                        ni.Operand = ins.Operand; // primitives, strings, call sites
                        break;
                }
            }
            // Handler boundaries are remapped through insMap; a null boundary, such as an end at
            // the body's end or FilterStart on a non-filter handler, stays null.
            foreach (ExceptionHandler eh in src.Body.ExceptionHandlers)
            {
                copy.Body.ExceptionHandlers.Add(new ExceptionHandler(eh.HandlerType)
                {
                    TryStart = Map(insMap, eh.TryStart),
                    TryEnd = Map(insMap, eh.TryEnd),
                    HandlerStart = Map(insMap, eh.HandlerStart),
                    HandlerEnd = Map(insMap, eh.HandlerEnd),
                    FilterStart = Map(insMap, eh.FilterStart),
                    CatchType = eh.CatchType == null ? null : _module.ImportReference(eh.CatchType)
                });
            }
            return copy;
        }

        private static Instruction Map(Dictionary<Instruction, Instruction> map, Instruction i)
        {
            return i == null ? null : map[i];
        }
    }
}
