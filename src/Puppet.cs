using System.Collections.Generic;
using Pigeon.Movement;
using UnityEngine;

namespace PullYourselfTogether;

/// <summary>
/// Shows a dead torso crawling. A copy of the player's third-person rig is stripped
/// down to its bones and meshes. It is laid face down where the torso is, turned the
/// way the torso is heading, and its arms sweep along as the torso moves. While it is
/// shown, the torso's own meshes are hidden.
///
/// A player without a usable rig gets no puppet.
/// </summary>
internal sealed class Puppet : MonoBehaviour
{
    private static readonly Dictionary<DeadPlayerPart, Puppet> all = new();

    private DeadPlayerPart torso;
    private Transform root;
    private Transform chest;
    private Transform neck;
    private Transform shoulderL;
    private Transform shoulderR;
    private Transform elbowL;
    private Transform elbowR;
    private Vector3 lastCentre;
    private float phase;
    private float speed;
    // The rig copy is made active, so it starts as shown.
    private bool showing = true;

    public static void Tick()
    {
        // Turning the mod off takes every puppet away at once, showing the torsos' own meshes
        // again.
        if (!Plugin.Enabled.Value)
        {
            Clear();
            return;
        }

        foreach (var p in GameManager.players)
        {
            if (p == null || p.IsAlive) continue;
            var torso = Parts.Torso(p);
            if (torso != null && !all.ContainsKey(torso)) Make(p, torso);
        }

        // Puppets whose torso is gone, or whose player is alive again, are taken away.
        if (all.Count == 0) return;
        // Gone puppets are gathered first because a dictionary cannot be changed while it is
        // walked.
        List<DeadPlayerPart> gone = null;
        foreach (var kv in all)
            if (kv.Key == null || !kv.Key.IsSpawned || kv.Key.ParentPlayer == null || kv.Key.ParentPlayer.IsAlive)
                (gone ??= new List<DeadPlayerPart>()).Add(kv.Key);
        if (gone == null) return;
        foreach (var p in gone)
        {
            if (all.TryGetValue(p, out var puppet) && puppet != null) Destroy(puppet.gameObject);
            all.Remove(p);
        }
    }

    public static void Clear()
    {
        foreach (var p in all.Values) if (p != null) Destroy(p.gameObject);
        all.Clear();
    }

    // ------------------------------------------------------------ construction

    private static void Make(Player player, DeadPlayerPart torso)
    {
        var animator = player.Animator;
        // The third-person rig is preferred; the local one is the fallback.
        var rig = animator != null ? animator.ThirdPersonRig ?? animator.LocalThirdPersonRig : null;
        if (rig == null) return;

        var holder = new GameObject("PullYourselfTogether puppet");
        // Held inactive while it is built, so the copied components never wake up or run.
        holder.SetActive(false);

        // A copy of the player's character.
        var copy = Instantiate(rig.gameObject, holder.transform);

        Transform Bone(string name)
        {
            foreach (var t in copy.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        // Only the bones and meshes are kept, nothing that acts.
        foreach (var c in copy.GetComponentsInChildren<Component>(true))
            if (c is not Transform && c is not SkinnedMeshRenderer && c is not MeshFilter && c is not MeshRenderer)
                DestroyImmediate(c);

        // On the default layer.
        foreach (var t in copy.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 0;

        // Its meshes are shown, also when off screen.
        foreach (var s in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            s.enabled = true;
            s.updateWhenOffscreen = true;
        }
        copy.SetActive(true);

        var puppet = holder.AddComponent<Puppet>();
        puppet.torso = torso;
        puppet.root = copy.transform;

        // Back to the rest pose: every joint and rotator bone is set straight.
        foreach (var t in copy.GetComponentsInChildren<Transform>(true))
            if (t.name.StartsWith("joint_") || t.name.Contains("Rotator"))
                t.localRotation = Quaternion.identity;
        puppet.chest       = Bone("joint_Spine03");
        puppet.neck        = Bone("joint_Neck");
        puppet.shoulderL   = Bone("joint_Shoulder_L");
        puppet.shoulderR   = Bone("joint_Shoulder_R");
        puppet.elbowL      = Bone("joint_Elbow_L");
        puppet.elbowR      = Bone("joint_Elbow_R");
        // The legs are not part of the torso: the thighs are shrunk away.
        foreach (var n in new[] { "joint_Thigh_L", "joint_Thigh_R" })
        {
            var t = Bone(n);
            if (t != null) t.localScale = Vector3.zero;
        }

        foreach (var section in torso.sections)
            foreach (var mesh in section.meshes)
                if (mesh != null && mesh.Renderer != null) puppet.pieces.Add(mesh.Renderer);

        puppet.lastCentre = Parts.Centre(torso);

        holder.SetActive(true);
        // Stored before the check below so a failed rig is also recorded.
        all[torso] = puppet;

        if (puppet.chest == null || puppet.shoulderL == null || puppet.shoulderR == null)
        {
            Plugin.Log.LogWarning("Pull Yourself Together: this robot's rig isn't the usual one: no crawling puppet");
            Destroy(holder);
            // A null entry is kept on purpose: ContainsKey stays true, so Tick does not try the
            // same torso again every frame.
            all[torso] = null;
        }
    }

    // ---------------------------------------------------------------- playing

    private readonly List<Renderer> pieces = new();
    private Vector3 heading = Vector3.forward;

    private void LateUpdate()
    {
        if (torso == null) return;

        var centre = Parts.Centre(torso);
        // Kept above zero so the speed division below cannot divide by zero on a paused frame.
        float dt = Mathf.Max(Time.deltaTime, 1e-4f);

        var move = centre - lastCentre;
        lastCentre = centre;
        move.y = 0f;
        // Only horizontal speed: rising or falling does not drive the crawl.
        float measured = move.magnitude / dt;

        // A jump this fast is the body being moved, not crawling.
        speed = Mathf.Lerp(speed, measured > 20f ? 0f : measured, 1f - Mathf.Exp(-10f * dt));

        // Under 0.15 m/s the movement is too small to trust as a heading, so the local player's
        // facing is followed instead.
        if (move.sqrMagnitude > 1e-6f && measured > 0.15f)
            heading = Vector3.Slerp(heading, move.normalized, 1f - Mathf.Exp(-8f * dt));
        else if (Crawl.IsMine(torso))
            heading = Vector3.Slerp(heading, Crawl.Facing, 1f - Mathf.Exp(-4f * dt));

        // Held or active: the torso's own meshes are shown instead.
        bool show = !torso.IsHeldByAnyPlayer && !torso.Active;
        if (show != showing) { showing = show; root.gameObject.SetActive(show); }

        // Runs every frame, not only on a change, so torso meshes the game turns back on are
        // hidden again.
        foreach (var r in pieces) if (r != null) r.enabled = !show;
        if (!show) return;

        // One full arm stroke per 0.9 metres crawled: at 1.8 m/s that is two strokes a second.
        phase += speed / 0.9f * dt;
        // Sway is up to 7 degrees, fading out below 1 m/s.
        float sway = Mathf.Sin(phase * Mathf.PI * 2f) * 7f * Mathf.Clamp01(speed);

        root.rotation = Quaternion.LookRotation(Vector3.down, heading)
                      * Quaternion.AngleAxis(sway, Vector3.up);
        Arm(shoulderL, elbowL, phase, -1f);
        // The right arm is half a stroke behind, so one arm reaches while the other pulls.
        Arm(shoulderR, elbowR, phase + 0.5f, 1f);
        if (neck != null) neck.localRotation = Quaternion.AngleAxis(-55f, Vector3.right);
        // Moved by the offset after the pose is set, so the chest bone, not the rig root, lands 5
        // cm above the torso centre.
        root.position += centre + Vector3.up * 0.05f - chest.position;
    }

    /// <summary>An arm at point t of its stroke. For a little over half of it, it
    /// reaches forward. Then it is pulled back along the ground, with the elbow bent up
    /// on the way.</summary>
    private static void Arm(Transform shoulder, Transform elbow, float t, float side)
    {
        // Only the fraction of t is kept, so the stroke repeats every whole number.
        t -= Mathf.Floor(t);
        float swing, spread, bend;
        if (t < 0.55f)                                                 // reach
        {
            float k = Ease(t / 0.55f);
            swing  = Mathf.Lerp(-155f, -40f, k);
            spread = Mathf.Lerp(28f, 12f, k);
            bend   = Mathf.Lerp(30f, 10f, k);
        }
        else                                                           // back
        {
            float k = (t - 0.55f) / 0.45f;
            // The lift is 0 at both ends of the pull back and peaks halfway, so both arms join the
            // reach without a jump.
            float lift = Mathf.Sin(k * Mathf.PI);
            swing  = Mathf.Lerp(-40f, -155f, Ease(k));
            spread = Mathf.Lerp(12f, 28f, k) + 35f * lift;
            bend   = Mathf.Lerp(10f, 30f, k) + 70f * lift;
        }

        shoulder.localRotation = Quaternion.AngleAxis(swing, Vector3.right)
                               * Quaternion.AngleAxis(spread * side, Vector3.forward);
        if (elbow != null) elbow.localRotation = Quaternion.AngleAxis(-bend, Vector3.right);
    }

    /// <summary>
    /// Smoothstep: 0 and 1 at the ends with no speed there, 0.5 at the middle.
    /// </summary>
    private static float Ease(float x) => x * x * (3f - 2f * x);

    private void OnDestroy()
    {
        // The torso's own meshes are shown again.
        foreach (var r in pieces) if (r != null) r.enabled = true;
    }
}
