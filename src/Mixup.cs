/*
 * Lets two dead players whose torso and legs touch be revived as one combined robot for a limited
 * time. The host scans for a moving dead torso touching another dead player's legs, resurrects
 * both at the legs and broadcasts the pairing. Begin on each side records it in the shared pairs
 * list. LateUpdate then makes the torso owner follow the legs, hides the doubled body, strips the
 * legs owner's gear and watches the split key, and End reverts each change the pair recorded. Two
 * Harmony patches consult the same list to keep gear off the legs and to turn the legs' waist
 * toward the torso's facing.
 */
using System.Collections.Generic;
using System.Linq;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PullYourselfTogether;

// One robot with somebody's legs on somebody else's torso
internal static class Mixup
{
    private sealed class Pair
    {
        /// <summary>
        /// Torso and Legs are network client ids looked up through GameManager; End and unmix
        /// messages address a pair by its Torso id.
        /// </summary>
        public ulong Torso;
        public ulong Legs;
        /// <summary>
        /// Started and Ends are Time.time values. The flags record one-time changes so End reverts
        /// only what was actually done, and Held accumulates how long the split key has been down.
        /// </summary>
        public float Started;
        public float Ends;
        public bool Locked;
        public bool CollidersOff;
        public bool Announced;
        public bool SplitSent;
        public float Held;
        /// <summary>
        /// Renderers this pair switched off, turned back on in End.
        /// </summary>
        public readonly List<Renderer> Hidden = [];
    }

    private static readonly List<Pair> pairs = [];

    private static Pair Find(ulong client)
    {
        // A client sits in at most one pair, in either role, because Begin refuses ids already
        // found here.
        foreach (var pair in pairs) if (pair.Torso == client || pair.Legs == client) return pair;
        return null;
    }

    // For LegsHaveNoArms
    public static bool IsLocalLegs(Player player)
    {
        // True only for the locally owned, living legs of some pair; remote players and dead legs
        // are never matched.
        if (player == null || !player.IsOwner) return false;
        foreach (var pair in pairs)
            if (pair.Legs == player.OwnerClientId && player.IsAlive) return true;
        return false;
    }

    // For TwistedWaist
    public static bool TorsoOn(Player legs, out Player torso)
    {
        torso = null;
        if (legs == null) return false;
        // Only the first pair with these legs is checked. The result is false while either body is
        // dead or the torso player is gone, even if torso was set.
        foreach (var pair in pairs)
        {
            if (pair.Legs != legs.OwnerClientId) continue;
            torso = GameManager.GetPlayer(pair.Torso);
            return torso != null && torso.IsAlive && legs.IsAlive;
        }
        return false;
    }

    // Host only

    public static void HostFixedUpdate()
    {
        // Runs backwards because on the host SendUnmix can end and remove the pair at once, and
        // reverse indexing stays valid after a removal.
        for (var index = pairs.Count - 1; index >= 0; index--)
        {
            var pair = pairs[index];
            var torso = GameManager.GetPlayer(pair.Torso);
            var legs = GameManager.GetPlayer(pair.Legs);
            // Ends the pair when time runs out or either player is gone; deaths count only after
            // the pair's first 2 seconds.
            if (Time.time >= pair.Ends || torso == null || legs == null ||
                (Time.time - pair.Started > 2f && (!torso.IsAlive || !legs.IsAlive)))
                Net.SendUnmix(pair.Torso);
        }

        if (!Plugin.Mixups.Value) return;

        foreach (var torsoPlayer in GameManager.players)
        {
            // A torso candidate must be dead, unpaired and running the mod, with a torso part
            // spawned at least 3 seconds ago.
            if (torsoPlayer == null || torsoPlayer.IsAlive) continue;
            if (Find(torsoPlayer.OwnerClientId) != null) continue;
            if (!Net.Modded.Contains(torsoPlayer.OwnerClientId)) continue;
            var torso = Parts.Torso(torsoPlayer);
            if (torso == null || Time.time - torso.__spawnTime < 3f) continue;

            // It has to be crawled, carried or thrown there, not left lying where it fell
            var moving = (Crawl.Inputs.TryGetValue(torsoPlayer.OwnerClientId, out var order) && Time.time - order.Time < 0.4f) ||
                         torso.IsHeldByAnyPlayer || (torso.hasBeenThrown && torso.rigidbody != null && !torso.rigidbody.IsSleeping());
            // Counts as moving on a crawl input newer than 0.4 s, on being held, or on a throw
            // whose rigidbody hasn't gone to sleep.
            if (!moving) continue;

            foreach (var legsPlayer in GameManager.players)
            {
                // The legs must belong to a different dead, unpaired, modded player and physically
                // touch the torso.
                if (legsPlayer == null || legsPlayer == torsoPlayer || legsPlayer.IsAlive) continue;
                if (Find(legsPlayer.OwnerClientId) != null) continue;
                if (!Net.Modded.Contains(legsPlayer.OwnerClientId)) continue;
                var legs = Parts.Legs(legsPlayer);
                if (legs == null || !Parts.Touching(torso, legs)) continue;

                var at = Parts.Centre(legs);
                Plugin.Log.LogInfo($"Pull Yourself Together: {torsoPlayer.Name}'s torso on {legsPlayer.Name}'s legs");

                // Both players are revived at the legs' centre before the mix message goes out,
                // and the return creates at most one new pair per fixed tick.
                legsPlayer.Resurrect_ServerRpc(at, default);
                torsoPlayer.Resurrect_ServerRpc(at, default);
                Net.SendMix(torsoPlayer.OwnerClientId, legsPlayer.OwnerClientId, Plugin.MixSeconds.Value);
                return;
            }
        }
    }

    /// <summary>
    /// Either member's client id ends the pair, since unmix is always addressed by torso.
    /// </summary>
    public static void SplitRequested(ulong client)
    {
        var pair = Find(client);
        if (pair != null) Net.SendUnmix(pair.Torso);
    }

    // Both sides
    public static void Begin(ulong torso, ulong legs, float seconds)
    {
        // Has to be able to hear more than one message
        if (Find(torso) != null || Find(legs) != null) return;
        // Ends is set from the local clock, so each machine's timer starts when it handles the
        // message.
        pairs.Add(new Pair { Torso = torso, Legs = legs, Started = Time.time, Ends = Time.time + seconds });
    }

    public static void End(ulong torso)
    {
        // Looked up by torso only; a legs id passed here matches nothing.
        var pair = pairs.Find(p => p.Torso == torso);
        if (pair == null) return;
        pairs.Remove(pair);

        var torsoPlayer = GameManager.GetPlayer(pair.Torso);
        var legsPlayer = GameManager.GetPlayer(pair.Legs);
        var me = Player.LocalPlayer;

        // Renderers destroyed in the meantime are skipped.
        foreach (var renderer in pair.Hidden) if (renderer != null) renderer.enabled = true;

        if (torsoPlayer != null && torsoPlayer == me)
        {
            // The lock count is decremented only if LateUpdate incremented it, which keeps
            // MovementLocks balanced.
            if (pair.Locked) torsoPlayer.MovementLocks--;
            // A living torso owner is placed 1.3 units to the legs' right and 0.3 up.
            if (torsoPlayer.IsAlive && legsPlayer != null)
                torsoPlayer.MovePosition(legsPlayer.transform.position + legsPlayer.transform.right * 1.3f + Vector3.up * 0.3f, true);
        }
        else if (torsoPlayer != null && pair.CollidersOff && torsoPlayer.IsAlive)
        {
            // On other machines the torso's colliders come back only if this pair turned them off
            // and the torso is alive.
            torsoPlayer.EnableColliders(true);
        }

        // Gear was stripped while paired, so the living legs owner re-equips LastSelectedGearSlot.
        if (legsPlayer != null && legsPlayer == me && legsPlayer.IsAlive) legsPlayer.EquipGear(legsPlayer.LastSelectedGearSlot);

        // The pulled-apart message goes only to the two members, and only if they had been told
        // about the pairing.
        if (pair.Announced && (torsoPlayer == me || legsPlayer == me)) Chat("<color=#ffb347>Pulled apart.</color> You're your own robot again.");
    }

    // Called from PlayerLook.LateUpdate, so it always has the last word

    public static void LateUpdate()
    {
        var me = Player.LocalPlayer;
        // A copy, because on the host a split sent from here ends the pair and removes it at once.
        foreach (var pair in pairs.ToArray())
        {
            var torso = GameManager.GetPlayer(pair.Torso);
            var legs = GameManager.GetPlayer(pair.Legs);
            // Nothing happens until both players are alive, so the announcement and hiding wait
            // for the resurrects to take effect.
            if (torso == null || legs == null || !torso.IsAlive || !legs.IsAlive) continue;

            if (!pair.Announced)
            {
                pair.Announced = true;
                // Seconds left are rounded at the first live frame, so Ends 29.6 s away shows 30.
                var seconds = Mathf.RoundToInt(pair.Ends - Time.time);
                var how = $"Hold {Plugin.SplitKey.Value} to pull apart (or wait {seconds} s).";
                if (torso == me) Chat($"<color=#ffb347>Put back together wrong!</color> You're the torso on {legs.Name}'s legs: they walk, you shoot. {how}");
                else if (legs == me) Chat($"<color=#ffb347>Put back together wrong!</color> You're the legs under {torso.Name}'s torso: you walk, they shoot. {how}");
                else Chat($"<color=#ffb347>{torso.Name}'s torso is on {legs.Name}'s legs.</color>");
            }

            if (torso == me)
            {
                // The lock is taken once and released in End; the torso owner is then pulled to
                // the legs' position every frame, so the legs do the walking.
                if (!pair.Locked) { torso.MovementLocks++; pair.Locked = true; }
                torso.MovePositionSoft(legs.transform.position);
                // The torso owner hides the legs player's body, and everyone else hides the
                // torso's body and turns off its colliders, so only one robot is seen.
                Hide(pair, legs);
            }
            else
            {
                if (!pair.CollidersOff) { torso.EnableColliders(false); pair.CollidersOff = true; }
                Hide(pair, torso);
            }

            // Gear is taken from the legs owner on any frame it reappears.
            if (legs == me) { if (legs.SelectedGear != null) legs.UnequipNow(); }

            if (torso == me || legs == me)
            {
                if (!pair.SplitSent && Keyboard.current != null)
                {
                    // Held grows by frame time while the key is down and resets to zero on
                    // release, so only a continuous 1.2 s hold sends a split; SplitSent limits it
                    // to one request.
                    pair.Held = Keyboard.current[Plugin.SplitKey.Value].isPressed ? pair.Held + Time.deltaTime : 0f;
                    if (pair.Held >= 1.2f) { pair.SplitSent = true; Net.SendSplit(); }
                }
            }
        }
    }

    private static void Hide(Pair pair, Player player)
    {
        // Only enabled renderers of the third-person rig are turned off and recorded, once each,
        // so End restores exactly those; running every frame, it also catches renderers re-enabled
        // since.
        var rig = player.Animator != null ? player.Animator.ThirdPersonRig : null;
        if (rig == null) return;
        foreach (var renderer in rig.GetComponentsInChildren<Renderer>())
        {
            if (!renderer.enabled) continue;
            renderer.enabled = false;
            if (!pair.Hidden.Contains(renderer)) pair.Hidden.Add(renderer);
        }
    }

    public static void Clear()
    {
        // Iterates a copy because End removes each pair from the list.
        foreach (var pair in pairs.ToArray()) End(pair.Torso);
        pairs.Clear();
    }

    private static void Chat(string text)
    {
        // Does nothing when there is no PlayerLook instance.
        if (PlayerLook.Instance != null) PlayerLook.Instance.AddTextChatMessage(text, null);
    }
}

// The legs have nothing to hold gear with.
[HarmonyLib.HarmonyPatch(typeof(Player), "SwapToSlot")]
internal static class LegsHaveNoArms
{
    /// <summary>
    /// For the local legs player every swap is rewritten to slot 0 with no gear, and the original
    /// method then runs with those arguments.
    /// </summary>
    private static void Prefix(Player __instance, ref int slot, ref IGear gearToHold)
    {
        if (!Mixup.IsLocalLegs(__instance)) return;
        slot = 0;
        gearToHold = null;
    }
}

// The aim should follow whose robot it is, not whose legs
[HarmonyLib.HarmonyPatch(typeof(PlayerAnimation), "LateUpdate")]
internal static class TwistedWaist
{
    private static void Postfix(PlayerAnimation __instance)
    {
        if (__instance.thirdPersonWaist == null || !Mixup.TorsoOn(__instance.playerMovement, out var torso)) return;
        // DeltaAngle gives the signed shortest yaw difference, so legs at 350 and torso at 10 give
        // 20; multiplying on the left turns the waist about world up after the animator has posed
        // it.
        var twist = Mathf.DeltaAngle(__instance.playerMovement.transform.eulerAngles.y, torso.transform.eulerAngles.y);
        __instance.thirdPersonWaist.rotation = Quaternion.AngleAxis(twist, Vector3.up) * __instance.thirdPersonWaist.rotation;
    }
}
