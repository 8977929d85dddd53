/*
 * Replaces the OnGrabbed handler of a zombie enemy type, found by name at runtime, with a Harmony
 * prefix that always skips the original method. Install resolves that type's private members once
 * and patches only when all of them are found. On the master client or in singleplayer, the prefix
 * picks a target player and switches the enemy into its Chase state, sending the target over
 * Photon in multiplayer. The target is the player the enemy's vision last triggered on, or
 * otherwise the first player grabbing it.
 */
using System;
using System.Reflection;
using Photon.Pun;
using HarmonyLib;
using UnityEngine;

namespace MCZombieFix
{
    internal static class ZombieGrabFix
    {
        /// <summary>
        /// These may be null if the game's field names differ; FindTarget reads them with
        /// null-conditional access so that a missing one just yields no target.
        /// </summary>
        private static readonly FieldInfo EnemyVisionField = AccessTools.Field(typeof(Enemy), "Vision");
        private static readonly FieldInfo EnemyRigidbodyField = AccessTools.Field(typeof(Enemy), "Rigidbody");
        private static readonly FieldInfo VisionPlayerField = AccessTools.Field(typeof(EnemyVision), "onVisionTriggeredPlayer");
        private static readonly FieldInfo RigidbodyGrabObjectField = AccessTools.Field(typeof(EnemyRigidbody), "physGrabObject");
        private static readonly FieldInfo GrabbersField = AccessTools.Field(typeof(PhysGrabObject), "playerGrabbing");
        private static readonly FieldInfo GrabberAvatarField = AccessTools.Field(typeof(PhysGrabber), "playerAvatar");

        /// <summary>
        /// Set by Install. The prefix is registered only after every one of these is non-null, so
        /// it can use them without checks.
        /// </summary>
        private static FieldInfo _enemyField;
        private static FieldInfo _photonViewField;
        private static FieldInfo _targetPlayerField;
        private static FieldInfo _currentStateField;
        private static MethodInfo _updateState;
        private static Type _stateType;

        internal static void Install(Harmony harmony)
        {
            Type enemyType = AccessTools.TypeByName("MCZombieMod.AI.EnemyMCZombie");
            MethodInfo original = enemyType != null ? AccessTools.Method(enemyType, "OnGrabbed") : null;
            if (original == null)
            {
                Plugin.Log.LogWarning("MCZombie grab fix unavailable: EnemyMCZombie.OnGrabbed not found.");
                return;
            }

            _enemyField = AccessTools.Field(enemyType, "_enemy");
            _photonViewField = AccessTools.Field(enemyType, "_photonView");
            _targetPlayerField = AccessTools.Field(enemyType, "_targetPlayer");
            _currentStateField = AccessTools.Field(enemyType, "currentState");
            // State is looked up as a nested type and passed as the single parameter type, so the
            // UpdateState overload that takes that enum is the one chosen.
            _stateType = AccessTools.Inner(enemyType, "State");
            _updateState = _stateType != null
                ? AccessTools.Method(enemyType, "UpdateState", new[] { _stateType })
                : null;

            if (_enemyField == null || _photonViewField == null || _targetPlayerField == null || _currentStateField == null || _updateState == null)
            {
                Plugin.Log.LogWarning("MCZombie grab fix unavailable: EnemyMCZombie members changed.");
                return;
            }

            harmony.Patch(original, prefix: new HarmonyMethod(typeof(ZombieGrabFix), nameof(OnGrabbedPrefix)));
            Plugin.Log.LogInfo("MCZombie grab fix installed.");
        }

        /// <summary>
        /// Returning false tells Harmony to skip the original, and every path here returns false,
        /// including non-host clients and exceptions. Once patched, the original OnGrabbed never
        /// runs.
        /// </summary>
        private static bool OnGrabbedPrefix(MonoBehaviour __instance)
        {
            try
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                    return false;

                // The state is compared by its enum name, so a grab during Attack, Chase or Stun
                // changes nothing.
                string state = Convert.ToString(_currentStateField.GetValue(__instance));
                if (state == "Attack" || state == "Chase" || state == "Stun")
                    return false;

                Enemy enemy = _enemyField.GetValue(__instance) as Enemy;
                PlayerAvatar target = FindTarget(enemy);
                if (target == null)
                    return false;

                _targetPlayerField.SetValue(__instance, target);
                PhotonView photonView = _photonViewField.GetValue(__instance) as PhotonView;
                // The RPC carries the target's view ID to all clients so they set the same target.
                // In singleplayer only the local field is set.
                if (SemiFunc.IsMultiplayer() && photonView != null && target.photonView != null)
                    photonView.RPC("UpdatePlayerTargetRPC", RpcTarget.All, target.photonView.ViewID);

                // Enum.Parse turns the name "Chase" into the nested enum value; if there is no
                // such member it throws, and the catch logs this at debug level.
                _updateState.Invoke(__instance, new[] { Enum.Parse(_stateType, "Chase") });
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("MCZombie grab fix: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Returns null for a null enemy. Otherwise it checks vision first, then the grabbers of
        /// the enemy's physics grab object in list order, skipping null entries.
        /// </summary>
        private static PlayerAvatar FindTarget(Enemy enemy)
        {
            if (enemy == null)
                return null;

            object vision = EnemyVisionField?.GetValue(enemy);
            if (vision != null)
            {
                PlayerAvatar visible = VisionPlayerField?.GetValue(vision) as PlayerAvatar;
                if (visible != null)
                    return visible;
            }

            object rigidbody = EnemyRigidbodyField?.GetValue(enemy);
            object grabObject = rigidbody != null ? RigidbodyGrabObjectField?.GetValue(rigidbody) : null;
            if (grabObject != null)
            {
                var grabbers = GrabbersField?.GetValue(grabObject) as System.Collections.IList;
                if (grabbers != null)
                {
                    foreach (object grabber in grabbers)
                    {
                        if (grabber == null) continue;
                        PlayerAvatar avatar = GrabberAvatarField?.GetValue(grabber) as PlayerAvatar;
                        if (avatar != null) return avatar;
                    }
                }
            }

            return null;
        }
    }
}
