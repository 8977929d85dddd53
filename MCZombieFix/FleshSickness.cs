/*
 * Hooks RottenFleshValuable.EatFlesh so that each flesh instance, keyed by its instance ID in a
 * static set, runs the original only on its first eat. A first eat by the local player makes that
 * player sick for 45 s. Install adds one component to the host, and the static hooks and the
 * Photon callback reach it through _instance. Update subscribes to Photon events once a
 * multiplayer level is generated, and ends the sickness when it times out. At each puke time it
 * plays the effect locally and raises event 173 with the avatar's view ID, so other clients play
 * the same effect on that avatar.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace MCZombieFix
{
    internal sealed class FleshSickness : MonoBehaviour
    {
        /// <summary>
        /// Used both to send in Update and to filter in OnEvent, so every client must use the same
        /// value.
        /// </summary>
        private const byte PukeEventCode = 173;
        private const float SicknessDuration = 45f;
        private const float PukeDuration = 3f;
        /// <summary>
        /// Instance IDs whose EatFlesh has already run; nothing in this class removes them.
        /// </summary>
        private static readonly HashSet<int> EatenFlesh = new HashSet<int>();
        private static FleshSickness _instance;
        private static GameObject _pukeTemplate;
        private static bool _templateMissingLogged;
        /// <summary>
        /// -1 means not sick, and Update returns early on any negative value.
        /// </summary>
        private float _sickUntil = -1f;
        private float _nextPukeAt = -1f;
        private bool _eventSubscribed;

        internal static void Install(Harmony harmony, GameObject host)
        {
            // The component is added before the patch is tried, so even when EatFlesh is missing,
            // Update still subscribes and this client can show other players' puking.
            _instance = host.AddComponent<FleshSickness>();
            var type = AccessTools.TypeByName("MCZombieMod.Items.RottenFleshValuable");
            var method = type != null ? AccessTools.Method(type, "EatFlesh") : null;
            if (method == null)
            {
                Plugin.Log.LogWarning("Rotten Flesh sickness unavailable: RottenFleshValuable.EatFlesh not found.");
                return;
            }
            // The prefix and postfix are looked up by name, so their names must match these
            // strings.
            harmony.Patch(
                original: method,
                prefix: new HarmonyMethod(typeof(FleshSickness).GetMethod("EatFleshPrefix", BindingFlags.Static | BindingFlags.NonPublic)),
                postfix: new HarmonyMethod(typeof(FleshSickness).GetMethod("EatFleshPostfix", BindingFlags.Static | BindingFlags.NonPublic)));
            Plugin.Log.LogInfo("Rotten Flesh eating guard and sickness effect installed.");
        }

        /// <summary>
        /// Returning false makes Harmony skip the original. HashSet.Add returns false for an ID
        /// already present, so a second eat of the same instance is skipped, and so is a null
        /// instance.
        /// </summary>
        private static bool EatFleshPrefix(MonoBehaviour __instance)
        {
            if (__instance == null) return false;
            return EatenFlesh.Add(__instance.GetInstanceID());
        }

        /// <summary>
        /// Harmony's postfix runs even when the prefix skipped the original, so __runOriginal keeps
        /// a repeated eat from starting or extending the sickness. Only the local player's own
        /// avatar starts sickness here; other clients learn of it through the puke event.
        /// </summary>
        private static void EatFleshPostfix(GameObject player, bool __runOriginal)
        {
            if (!__runOriginal) return;
            // A missing config entry counts as off here, whereas OnEvent stops only on an explicit
            // false.
            if (Plugin.FleshSicknessEffect == null || !Plugin.FleshSicknessEffect.Value) return;
            if (_instance == null) return;

            var avatar = player != null ? player.GetComponent<PlayerAvatar>() : null;
            if (avatar == null || avatar != PlayerAvatar.instance) return;

            _instance.StartSickness();
        }

        /// <summary>
        /// Eating again while sick moves the end to 45 s from now but keeps the puke schedule.
        /// Example: sick at t=10 until 55, then eaten at t=30 gives an end of 75, with the next
        /// puke time unchanged. A first eat schedules the first puke 4 to 7 s later.
        /// </summary>
        private void StartSickness()
        {
            var wasSick = Time.time < _sickUntil;
            _sickUntil = Time.time + SicknessDuration;
            if (!wasSick)
            {
                _nextPukeAt = Time.time + UnityEngine.Random.Range(4f, 7f);
                Plugin.Log.LogInfo("Rotten Flesh: local player is sick for " + SicknessDuration + "s.");
            }
        }

        private void Update()
        {
            // The flag keeps this to one subscription. It waits until GameManager exists, the game
            // is in a room and the level is generated.
            if (!_eventSubscribed && GameManager.instance != null && SemiFunc.IsMultiplayer())
            {
                var level = LevelGenerator.Instance;
                if (level != null && level.Generated)
                {
                    PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                    _eventSubscribed = true;
                }
            }

            if (_sickUntil < 0f) return;
            if (Time.time >= _sickUntil)
            {
                _sickUntil = -1f;
                _nextPukeAt = -1f;
                return;
            }
            // The positive check skips the -1 reset value.
            if (_nextPukeAt > 0f && Time.time >= _nextPukeAt)
            {
                // Rescheduled before the avatar check, so a missing avatar waits another 10 to 20
                // s instead of retrying every frame.
                _nextPukeAt = Time.time + UnityEngine.Random.Range(10f, 20f);
                var avatar = PlayerAvatar.instance;
                if (avatar == null) return;
                PlayPuke(avatar);
                // ReceiverGroup.Others excludes the sender, which has already played the effect
                // above.
                if (SemiFunc.IsMultiplayer() && avatar.photonView != null)
                    PhotonNetwork.RaiseEvent(PukeEventCode, avatar.photonView.ViewID,
                        new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                        SendOptions.SendReliable);
            }
        }

        private static void OnEvent(EventData data)
        {
            // CustomData must be the boxed int view ID that Update sends.
            if (data.Code != PukeEventCode || !(data.CustomData is int viewId) || _instance == null) return;
            if (Plugin.FleshSicknessEffect != null && !Plugin.FleshSicknessEffect.Value) return;
            var view = PhotonView.Find(viewId);
            var avatar = view != null ? view.GetComponent<PlayerAvatar>() : null;
            if (avatar != null) _instance.PlayPuke(avatar);
        }

        private void PlayPuke(PlayerAvatar avatar)
        {
            var template = GetPukeTemplate();
            if (template == null) return;
            Transform mouth = null;
            // The local player's effect follows its camera. Other avatars use their head look-at
            // transform, falling back to the visuals root.
            if (avatar == PlayerAvatar.instance && avatar.localCamera != null)
                mouth = avatar.localCamera.transform;
            else if (avatar.playerAvatarVisuals != null)
                mouth = avatar.playerAvatarVisuals.headLookAtTransform ?? avatar.playerAvatarVisuals.transform;
            if (mouth == null) return;

            var go = Instantiate(template, mouth);
            // Activated explicitly so that the clone is active even if the template asset is not.
            go.SetActive(true);
            var puke = go.GetComponentInChildren<SemiPuke>(true);
            // A clone without a SemiPuke is destroyed at once, and no routine starts.
            if (puke == null) { Destroy(go); return; }
            StartCoroutine(PukeRoutine(go, puke, mouth));
        }

        /// <summary>
        /// Each frame, for up to 3 s, places the puke 0.3 units ahead of and 0.2 below the mouth.
        /// It stops early if the effect or the mouth is destroyed, and then destroys the effect 2 s
        /// later. It runs as a coroutine on this component, which PlayPuke starts.
        /// </summary>
        private static IEnumerator PukeRoutine(GameObject effect, SemiPuke puke, Transform mouth)
        {
            var timer = 0f;
            while (timer < PukeDuration && effect != null && mouth != null)
            {
                var pos = mouth.position + mouth.forward * 0.3f - mouth.up * 0.2f;
                puke.PukeActive(pos, mouth.rotation);
                timer += Time.deltaTime;
                yield return null;
            }
            if (effect != null) Destroy(effect, 2f);
        }

        private static GameObject GetPukeTemplate()
        {
            if (_pukeTemplate != null) return _pukeTemplate;
            foreach (var existing in Resources.FindObjectsOfTypeAll<SemiPuke>())
            {
                // Objects with a valid scene are live instances, so only loaded assets qualify as
                // the template.
                if (existing == null || existing.gameObject.scene.IsValid()) continue;
                var particles = existing.BaseParticlesTransform;
                if (particles != null && !particles.IsChildOf(existing.transform)) continue; // never clone shared particles
                _pukeTemplate = existing.gameObject;
                Plugin.Log.LogInfo("Rotten Flesh: puke effect template found: " + _pukeTemplate.name);
                return _pukeTemplate;
            }
            // The warning is logged once, but the search repeats on every call until a template is
            // found.
            if (!_templateMissingLogged)
            {
                _templateMissingLogged = true;
                Plugin.Log.LogWarning("Rotten Flesh: no SemiPuke template found; sickness has no visual effect.");
            }
            return null;
        }
    }
}
