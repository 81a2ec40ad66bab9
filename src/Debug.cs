/*
 * Writes the local player's third-person rigs to the log, for each of the two rigs that exists.
 * Each transform is indented by depth and shows its local position to two decimals, local Euler
 * angles in whole degrees, and every non-Transform component type. After the hierarchy comes each
 * skinned mesh renderer's bone count, root bone and mesh, with a dash when absent.
 */
using System.Text;
using UnityEngine;

namespace PullYourselfTogether
{
    internal static class Debug
    {
        public static void DumpRig()
        {
            var me = Pigeon.Movement.Player.LocalPlayer;
            if (me == null || me.Animator == null) return;
            foreach (var rig in new[] { me.Animator.ThirdPersonRig, me.Animator.LocalThirdPersonRig })
            {
                if (rig == null) continue;
                var sb = new StringBuilder();
                sb.Append("rig ").Append(rig.name).Append(" active ").Append(rig.gameObject.activeInHierarchy).Append('\n');
                Dump(rig.transform, 0, sb);
                // The true argument includes renderers on inactive children.
                foreach (var smr in rig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    sb.Append("skinned ").Append(smr.name).Append(": ").Append(smr.bones.Length).Append(" bones, root ").Append(smr.rootBone != null ? smr.rootBone.name : "-").Append(", mesh ").Append(smr.sharedMesh != null ? smr.sharedMesh.name : "-").Append('\n');

                Plugin.Log.LogInfo(sb.ToString());
            }
        }

        private static void Dump(Transform t, int depth, StringBuilder sb)
        {
            sb.Append(' ', depth * 2).Append(t.name).Append(' ').Append(t.localPosition.ToString("F2")).Append(' ').Append(t.localEulerAngles.ToString("F0"));
            foreach (var c in t.GetComponents<Component>())
                if (c is not Transform)
                    sb.Append(" [").Append(c.GetType().Name).Append(']');
            sb.Append('\n');
            // Recursion adds two spaces of indent per level.
            foreach (Transform child in t) Dump(child, depth + 1, sb);
        }
    }
}
