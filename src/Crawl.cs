/*
 * Lets a dead player's torso crawl, lunge and be watched from a chase camera. On each client,
 * ClientUpdate turns mouse, keyboard, gamepad or a timed override from Force into a
 * camera-relative move and a lunge counter. If the host has the mod, the client sends these
 * through Net.SendInput; otherwise it makes the torso hop by asking the server for a velocity. On
 * the host, SetInput keeps the latest Order per client, and HostFixedUpdate turns fresh orders
 * into kinematic steps of each dead player's torso. Per-torso Body state, ground and wall casts,
 * and Release decide when physics takes the torso back.
 */
using System.Collections.Generic;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PullYourselfTogether
{
    // The host moves the torso's own rigidbody from what its owner's client asks for.
    internal static class Crawl
    {
        /// <summary>
        /// One client's latest request: a move clamped to length 1, a wrapping lunge counter, and
        /// the host time it arrived.
        /// </summary>
        public struct Order
        {
            public Vector2 Move;
            public byte Lunges;
            public float Time;
        }

        /// <summary>
        /// Host-side steering state for one torso, created on its first fresh order and dropped
        /// once the torso is gone.
        /// </summary>
        private sealed class Body
        {
            /// <summary>
            /// Advances with movement and drives the pulsing crawl speed.
            /// </summary>
            public float Phase;
            public float NextLunge;
            /// <summary>
            /// Until this time the torso is left to fly after a lunge and is not taken over again.
            /// </summary>
            public float AirUntil;
            public Vector3 Velocity;
            /// <summary>
            /// Last lunge count seen; any difference from the order's count is one lunge request.
            /// </summary>
            public byte Lunges;
            /// <summary>
            /// True while the rigidbody is kinematic and moved by this class.
            /// </summary>
            public bool Steering;
            /// <summary>
            /// Layer mask from SolidFor, computed once per Body.
            /// </summary>
            public int Solid;
            public float RestHeight = 0.25f;     // centre over the floor
            /// <summary>
            /// Last meaningful move direction, kept while the stick is idle.
            /// </summary>
            public Vector3 Heading = Vector3.forward;
        }

        private const float StepUp = 0.5f;
        private const float Radius = 0.22f;

        /// <summary>
        /// Keyed by owner client id; an entry is only obeyed while it is under 0.5 s old.
        /// </summary>
        public static readonly Dictionary<ulong, Order> Inputs = new();
        private static readonly Dictionary<DeadPlayerPart, Body> bodies = new();

        public static Vector3 Facing { get; private set; } = Vector3.forward;

        public static Quaternion Pose = Quaternion.Euler(Plugin.PoseEuler);
        /// <summary>
        /// Shared by every cast here, so each result must be read before the next cast; hits beyond
        /// 16 are dropped.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[16];

        // ------------------------------------------------------------------ host

        public static void SetInput(ulong client, Vector2 move, byte lunges)
        {
            Inputs[client] = new Order { Move = Vector2.ClampMagnitude(move, 1f), Lunges = lunges, Time = Time.time };
        }

        public static void HostFixedUpdate()
        {
            var dt = Time.fixedDeltaTime;
            foreach (var player in GameManager.players)
            {
                if (player == null || player.IsAlive) continue;
                var torso = Parts.Torso(player);
                if (torso == null || torso.rigidbody == null) continue;

                bodies.TryGetValue(torso, out var body);
                var asked = Inputs.TryGetValue(player.OwnerClientId, out var order);
                // Obeyed only if an order exists, is fresh, and the torso is neither Active nor
                // held.
                var wanted = asked && order.Time > Time.time - 0.5f && !torso.Active && !torso.IsHeldByAnyPlayer;

                // Grace period: a freshly formed corpse connects before anybody can have asked for anything.
                if (wanted && Time.time - torso.__spawnTime < 1.5f)
                {
                    // A steered torso is handed back to physics at rest; if someone holds it, only
                    // the flag is cleared so their control is not disturbed.
                    if (body != null && body.Steering && !(torso.Active || torso.IsHeldByAnyPlayer)) Release(torso, body, Vector3.zero);
                    else if (body != null) body.Steering = false;
                    continue;
                }
                if (!wanted)
                {
                    if (body != null && body.Steering && !(torso.Active || torso.IsHeldByAnyPlayer)) Release(torso, body, Vector3.zero);
                    else if (body != null) body.Steering = false;
                    continue;
                }

                // Starting from the order's own count keeps an old lunge count from firing a lunge
                // on the first step.
                body ??= bodies[torso] = new Body { Lunges = order.Lunges, Solid = SolidFor(torso) };
                Move(torso, body, order, dt);
                torso.HandleAutoConnect();
            }

            // On frames whose count is a multiple of 300, bodies of destroyed or despawned torsos
            // are dropped so the map does not grow.
            if (bodies.Count > 0 && Time.frameCount % 300 == 0)
            {
                var stale = new List<DeadPlayerPart>();
                foreach (var kv in bodies) if (kv.Key == null || !kv.Key.IsSpawned) stale.Add(kv.Key);
                foreach (var torso in stale) bodies.Remove(torso);
            }
        }

        private static void Move(DeadPlayerPart torso, Body body, Order order, float dt)
        {
            var rb = torso.rigidbody;
            var centre = Parts.Centre(torso);
            var move = new Vector3(order.Move.x, 0f, order.Move.y);
            var mag = Mathf.Clamp01(move.magnitude);

            // Below 0.1 the heading stays, so letting go of the stick does not turn the torso.
            if (mag > 0.1f) body.Heading = move / mag;

            // A counter that wraps from 255 to 0 still differs, so it still counts as a lunge.
            if (order.Lunges != body.Lunges)
            {
                body.Lunges = order.Lunges;
                // A lunge only fires while steering and after a 1.1 s cooldown; otherwise the
                // request is consumed and lost.
                if (body.Steering && Time.time >= body.NextLunge)
                {
                    body.NextLunge = Time.time + 1.1f;
                    body.AirUntil = Time.time + 0.35f;
                    // With CrawlSpeed 2 the torso leaves at 3.6 m/s along the heading and 5.5 m/s
                    // upward.
                    Release(torso, body, body.Heading * (Plugin.CrawlSpeed.Value * 1.8f) + Vector3.up * 5.5f);
                    return;
                }
            }

            if (!body.Steering)
            {
                // Taking over is only allowed for a torso that is actually down.
                if (Time.time < body.AirUntil || !Ground(centre, 0.6f, body.Solid, out var floor)) return;
                // A torso still rising faster than 0.5 m/s is in the air, so physics keeps it.
                if (rb.linearVelocity.y > 0.5f) return;
                body.Steering = true;
                // Hover height is taken from where it landed, e.g. a centre 0.6 above the floor
                // gives 0.4.
                body.RestHeight = Mathf.Clamp(centre.y - floor, 0.18f, 0.4f);
                // Keeping the horizontal velocity avoids a jolt at takeover.
                body.Velocity = new Vector3(rb.linearVelocity.x, 0f, rb.linearVelocity.z);
                rb.isKinematic = true;
            }

            body.Phase += mag * (Plugin.CrawlSpeed.Value / 0.9f) * dt;

            // The sine is cut at zero, so for half of each 0.5 phase unit the speed surges and
            // otherwise stays at the 0.55 base.
            var along = Mathf.Max(0f, Mathf.Sin(body.Phase * Mathf.PI * 4f));
            var target = body.Heading * (mag * Plugin.CrawlSpeed.Value * (0.55f + 0.9f * along));
            // Frame-rate independent smoothing: with dt 0.02 and the stick held, about 18 % of the
            // gap closes each step; stopping is slower.
            body.Velocity = Vector3.Lerp(body.Velocity, target, 1f - Mathf.Exp(-(mag > 0.1f ? 10f : 6f) * dt));

            var delta = body.Velocity * dt;

            // The part of the step and velocity pointing into the wall is removed, so the torso
            // slides along it.
            if (delta.sqrMagnitude > 1e-8f && Wall(centre, delta, body.Solid, out var wall))
            {
                var n = new Vector3(wall.normal.x, 0f, wall.normal.z).normalized;
                delta -= n * Vector3.Dot(delta, n);
                body.Velocity -= n * Vector3.Dot(body.Velocity, n);
            }

            var next = centre + delta;

            // The floor under the step, or none within step reach: dragged off a ledge, short or
            // deep, it tumbles over rather than keeping walking on air.
            if (Ground(next, StepUp + body.RestHeight, body.Solid, out var y))
                next.y = Mathf.MoveTowards(centre.y, y + body.RestHeight, 4f * dt);
            else
            {
                Release(torso, body, body.Velocity);
                return;
            }

            // Moving by the offset of the centre, not placing the centre, keeps the body's pivot
            // offset intact.
            rb.MovePosition(rb.position + (next - centre));
            // Turns toward the heading with the configured Pose applied on top.
            rb.MoveRotation(Quaternion.Slerp(rb.rotation, Quaternion.LookRotation(body.Heading) * Pose, 1f - Mathf.Exp(-8f * dt)));
        }

        private static void Release(DeadPlayerPart torso, Body body, Vector3 velocity)
        {
            body.Steering = false;
            // A torso someone else controls keeps its kinematic state and velocity.
            if (torso.Active || torso.IsHeldByAnyPlayer) return;
            torso.rigidbody.isKinematic = false;
            torso.rigidbody.linearVelocity = velocity;
            torso.rigidbody.angularVelocity = Vector3.zero;
        }

        // Every layer the part's collider is allowed to meet.
        private static int SolidFor(DeadPlayerPart torso)
        {
            // The mask covers every layer the physics matrix lets this collider's layer hit.
            var layer = torso.sections[torso.initialActiveSection].mainCollider.gameObject.layer;
            var mask = 0;
            for (var i = 0; i < 32; i++)
                if (!Physics.GetIgnoreLayerCollision(layer, i)) mask |= 1 << i;
            return mask;
        }

        private static bool Ignored(RaycastHit hit)
        {
            if (hit.collider.isTrigger) return true;
            // Moving rigidbodies would be pushed rather than walked on or against.
            if (hit.rigidbody != null && !hit.rigidbody.isKinematic) return true;                        // other ragdolls
            if (hit.collider.GetComponentInParent<Player>() != null) return true;                        // somebody else's body
            return hit.collider.GetComponentInParent<HoldableObject>() != null;                          // held and loot
        }

        // Ground is whatever faces up closely enough.
        private static bool Ground(Vector3 at, float depth, int solid, out float y)
        {
            y = float.NegativeInfinity;
            // Starting 0.5 m above and reaching depth below the point lets a floor up to 0.5 m
            // higher count as a step.
            var n = Physics.RaycastNonAlloc(at + Vector3.up * 0.5f, Vector3.down, hits, 0.5f + depth, solid, QueryTriggerInteraction.Ignore);
            var found = false;
            for (var i = 0; i < n; i++)
            {
                // Surfaces steeper than 60 degrees are not ground.
                if (Ignored(hits[i]) || hits[i].normal.y < 0.5f) continue;
                // The highest qualifying surface wins.
                if (!found || hits[i].point.y > y) { y = hits[i].point.y; found = true; }
            }
            return found;
        }

        private static bool Wall(Vector3 centre, Vector3 step, int solid, out RaycastHit wall)
        {
            wall = default;
            if (step.sqrMagnitude < 1e-8f) return false;
            // The extra 0.05 m catches a wall just beyond this step.
            var n = Physics.SphereCastNonAlloc(centre, Radius, step.normalized, hits, step.magnitude + 0.05f, solid, QueryTriggerInteraction.Ignore);
            var best = float.PositiveInfinity;
            for (var i = 0; i < n; i++)
            {
                if (Ignored(hits[i]) || hits[i].normal.y >= 0.6f) continue;    // ground
                if (hits[i].distance <= 0f) continue;                          // already overlapping: its normal means nothing
                if (hits[i].distance >= best) continue;
                best = hits[i].distance; wall = hits[i];
            }
            return best < float.PositiveInfinity;
        }

        // ------------------------------------------------------------------ client

        private static float yaw;
        /// <summary>
        /// Compared with IsAlive only to log each change between down and up.
        /// </summary>
        private static bool wasDead;
        /// <summary>
        /// Client's lunge counter, sent whole so a lost packet cannot lose a lunge.
        /// </summary>
        private static byte lunges;
        private static float nextSend;
        /// <summary>
        /// Cooldown for the velocity hops used when the host lacks the mod.
        /// </summary>
        private static float nextFlop;
        private static DeadPlayerPart aimedAt;

        private static Vector2 forcedMove;
        private static float forcedUntil;
        private static bool forcedLunge;
        /// <summary>
        /// When set, the forced move is replaced by walking toward the legs.
        /// </summary>
        private static bool forcedToLegs;

        private static float pitch = 15f;

        public static bool IsMine(DeadPlayerPart torso) => torso != null && torso == aimedAt;

        // Overrides the local input for a while; `toLegs` steers from the torso toward the legs.
        public static void Force(Vector2 move, float seconds, bool lungeAfter, bool toLegs = false)
        {
            forcedToLegs = toLegs;
            forcedMove = move;
            // Measured in unscaled time, like all client timing here.
            forcedUntil = Time.unscaledTime + seconds;
            forcedLunge = lungeAfter;
        }
        public static DeadPlayerPart Crawling()
        {
            var me = Player.LocalPlayer;
            if (me == null || me.IsAlive || !Plugin.Enabled.Value) return null;
            var torso = me.CurrentDeathPart;
            // Only a spawned, unheld torso whose first active section is 0, and which the camera
            // is spectating, can crawl.
            if (torso == null || !torso.IsSpawned || torso.initialActiveSection != 0 || torso.IsHeldByAnyPlayer) return null;
            var spectating = me.PlayerLook.SpectatingPlayer;
            if (spectating == null || spectating.GetComponentInParent<DeadPlayerPart>() != torso) return null;
            return torso;
        }

        public static void ClientUpdate()
        {
            var me = Player.LocalPlayer;
            // Equal values mean the alive state has just changed.
            if (me != null && me.IsAlive == wasDead)
            {
                wasDead = !me.IsAlive;
                Plugin.Log.LogInfo(wasDead ? "Pull Yourself Together: down" : "Pull Yourself Together: back up");
            }

            var crawling = Crawling();
            if (crawling == null)
            {
                // Leaving crawl cancels any pending override and restores the HUD.
                aimedAt = null;
                forcedUntil = 0f; forcedLunge = false;
                Hud.Restore(null);
                return;
            }

            if (aimedAt != crawling)
            {
                aimedAt = crawling;
                // A new torso starts its yaw from the current camera so controls line up.
                yaw = me.PlayerLook.transform.eulerAngles.y;
                pitch = 15f;
            }

            var look = Vector2.zero;
            var move = Vector2.zero;
            var lunge = false;

            if (Time.unscaledTime < forcedUntil)
            {
                move = forcedMove;
                var legs = forcedToLegs ? Parts.Legs(me) : null;
                if (legs != null)
                {
                    var to = Parts.Centre(legs) - Parts.Centre(crawling);
                    // Turns a tenth of the way toward the legs each frame.
                    yaw = Mathf.LerpAngle(yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 0.1f);
                    move = new Vector2(0f, 1f);
                }
            }
            else if (forcedLunge) { forcedLunge = false; lunge = true; }

            if (Mouse.current != null) look += Mouse.current.delta.ReadValue() * Plugin.LookSensitivity.Value;
            if (Keyboard.current != null)
            {
                var k = Keyboard.current;
                move += new Vector2((k.dKey.isPressed ? 1 : 0) - (k.aKey.isPressed ? 1 : 0), (k.wKey.isPressed ? 1 : 0) - (k.sKey.isPressed ? 1 : 0));
                lunge |= k.spaceKey.wasPressedThisFrame;
            }
            if (Gamepad.current is { } pad)
            {
                move += pad.leftStick.ReadValue();
                // A full stick turns 180 degrees per second.
                look += pad.rightStick.ReadValue() * (180f * Time.unscaledDeltaTime);
                lunge |= pad.buttonSouth.wasPressedThisFrame;
            }

            yaw += look.x;
            // Moving the mouse up raises the view; pitch stays between -5 and 65 degrees.
            pitch = Mathf.Clamp(pitch - look.y, -5f, 65f);
            move = Vector2.ClampMagnitude(move, 1f);

            var q = Quaternion.Euler(0f, yaw, 0f);

            Facing = q * Vector3.forward;
            // The move is rotated by yaw so forward is where the camera faces.
            var move3 = q * new Vector3(move.x, 0f, move.y);

            if (lunge) lunges++;

            if (Net.HostHasMod)
            {
                // Sends 20 times a second, and at once on a lunge.
                if (lunge || Time.unscaledTime >= nextSend)
                {
                    nextSend = Time.unscaledTime + 0.05f;
                    Net.SendInput(new Vector2(move3.x, move3.z), lunges);
                }
            }
            else if (move.sqrMagnitude > 0.04f | lunge && Time.unscaledTime >= nextFlop)
            {
                nextFlop = Time.unscaledTime + (lunge ? 1.2f : 0.75f);
                // With CrawlSpeed 2, a hop is 2.4 m/s forward and 3 m/s up; a lunge is 4 and 5.5.
                var v = move3.normalized * Plugin.CrawlSpeed.Value * (lunge ? 2f : 1.2f) + Vector3.up * (lunge ? 5.5f : 3f);
                crawling.SetVelocity_ServerRpc(v);
            }
        }

        public static void PlaceCamera(PlayerLook look)
        {
            var crawling = Crawling();
            if (crawling == null) { Hud.Show(look, null); return; }

            // The camera orbits a point 0.55 m above the torso's centre.
            var pivot = Parts.Centre(crawling) + Vector3.up * 0.55f;
            var rotation = Quaternion.Euler(pitch, yaw, 0f);

            // Pulled in where something solid stands between the pivot and the camera.
            var distance = 2.8f;
            // Hits at distance 0 are skipped; the camera stays 0.15 m in front of any hit but at
            // least 0.4 m from the pivot.
            var n = Physics.SphereCastNonAlloc(pivot, 0.25f, rotation * Vector3.back, hits, distance, SolidFor(crawling), QueryTriggerInteraction.Ignore);
            for (var i = 0; i < n; i++)
                if (!Ignored(hits[i]) && hits[i].distance > 0f)
                    distance = Mathf.Min(distance, Mathf.Max(0.4f, hits[i].distance - 0.15f));

            look.transform.SetPositionAndRotation(pivot + rotation * Vector3.back * distance, rotation);
            Hud.Show(look, crawling);
        }
    }
}
