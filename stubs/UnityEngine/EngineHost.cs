// Stand-in only, no Unity API: what the engine's player loop and asset loading do, for a host that runs
// the stand-in. RunFrame advances the clock, calls Update on active MonoBehaviours, steps coroutines
// and carries out timed Destroy; LoadAssetBundle turns objects into a loaded bundle's assets;
// ClearScene empties the scene between tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        private sealed class Routine
        {
            public MonoBehaviour Owner;
            public IEnumerator Body;
            public int WakeFrame;
            public float WakeAt;
        }

        private static readonly List<Routine> Routines = new List<Routine>();
        private static readonly List<KeyValuePair<Object, float>> Timed = new List<KeyValuePair<Object, float>>();
        private static int _frame;

        public static void RunFrame(float deltaTime)
        {
            _frame++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToList())
            {
                // Unlike Unity, which does not call Update on a behaviour whose enabled flag is
                // off, this stub checks only that the GameObject is active and in a valid scene.
                if (behaviour == null || !behaviour.gameObject.activeInHierarchy || !behaviour.gameObject.scene.IsValid()) continue;
                Call(FindMessage(behaviour.GetType(), "Update"), behaviour);
            }
            foreach (Routine routine in Routines.ToList())
            {
                if (_frame >= routine.WakeFrame && Time.time >= routine.WakeAt && !Step(routine))
                    Routines.Remove(routine);
            }
            foreach (KeyValuePair<Object, float> due in Timed.Where(t => Time.time >= t.Value).ToList())
            {
                Timed.Remove(due);
                Object.Destroy(due.Key);
            }
        }

        public static void Run(float seconds, float deltaTime = 0.1f)
        {
            for (float run = 0f; run < seconds - 0.0001f; run += deltaTime)
                RunFrame(deltaTime);
        }

        public static AssetBundle LoadAssetBundle(string name, params Object[] assets)
        {
            AssetBundle bundle = new AssetBundle { name = name };
            foreach (Object asset in assets)
            {
                if (asset is GameObject go)
                {
                    foreach (Component part in go.GetComponentsInChildren(typeof(Transform), true))
                        part.gameObject.inScene = false;
                }
                bundle.assets.Add(asset);
            }
            AssetBundle.Loaded.Add(bundle);
            return bundle;
        }

        public static void ClearScene(params GameObject[] keep)
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().ToList())
            {
                if (go.inScene && go.transform.parent == null && !keep.Contains(go))
                    Object.Destroy(go);
            }
            Timed.RemoveAll(t => t.Key == null);
        }

        internal static void StartRoutine(MonoBehaviour owner, IEnumerator body)
        {
            Routine routine = new Routine { Owner = owner, Body = body };
            if (Step(routine)) Routines.Add(routine);
        }

        internal static void DestroyLater(Object obj, float at) => Timed.Add(new KeyValuePair<Object, float>(obj, at));

        internal static MethodInfo FindMessage(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) return method;
            }
            return null;
        }

        // A routine ends when its owner is destroyed, when it finishes, or when it throws (logged).
        private static bool Step(Routine routine)
        {
            // A routine in this stub stops only when its owner is destroyed, finishes or throws.
            // Unity also stops a coroutine when its GameObject is deactivated, which this stub
            // does not check.
            if (routine.Owner == null) return false;
            try
            {
                if (!routine.Body.MoveNext()) return false;
            }
            catch (Exception e)
            {
                Console.WriteLine("[Error:Unity] " + e);
                return false;
            }
            routine.WakeFrame = _frame + 1;
            routine.WakeAt = routine.Body.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
            return true;
        }

        private static void Call(MethodInfo method, object target)
        {
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("[Error:Unity] " + e.InnerException);
            }
        }
    }
}
