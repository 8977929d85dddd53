// Small working replacement for PaintedUtils (assembly PaintedUtils). Its Awake applies its legacy
// Harmony patches, one of which targets REPOLib's old SpawnNetworkPrefab(string, ...): REPOLib 4 has no
// such method, so PatchAll throws and the Awake fails.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace PaintedUtils
{
    [BepInPlugin("PaintedUtils", "PaintedUtils", "1.0.0")]
    public class PaintedUtils : BaseUnityPlugin
    {
        private void Awake()
        {
            Patch();
            Logger.LogInfo("PaintedUtils loaded.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Patch()
        {
            new Harmony("PaintedUtils").PatchAll(typeof(PaintedUtils).Assembly);
        }
    }

    [HarmonyPatch(typeof(NetworkPrefabs), "SpawnNetworkPrefab", new[] { typeof(string), typeof(Vector3), typeof(Quaternion), typeof(byte), typeof(object[]) })]
    internal static class LegacySpawnNetworkPrefabPatch
    {
        private static void Prefix(string prefabId)
        {
        }
    }
}
