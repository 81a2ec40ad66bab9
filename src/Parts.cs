using Pigeon.Movement;
using UnityEngine;

namespace PullYourselfTogether;

/// <summary>
/// Finds a dead player's torso and legs among the body parts left behind. The torso is
/// the spawned part that started with section 0 active, and the legs are the one that
/// started with section 1. A part that still has all its sections active is not a
/// piece of a split body.
/// </summary>
internal static class Parts
{
    public static DeadPlayerPart Torso(Player player) => Find(player, 0);
    public static DeadPlayerPart Legs(Player player)  => Find(player, 1);

    /// <summary>
    /// Returns null when the player has no parts or no spawned part matches the section.
    /// </summary>
    private static DeadPlayerPart Find(Player player, int section)
    {
        if (player == null || !DeadPlayerPart.allParts.TryGetValue(player, out var all)) return null;
        foreach (var p in all)
            if (p != null && p.IsSpawned && p.initialActiveSection == section && !p.AreAllSectionsActive) return p;
        return null;
    }

    /// <summary>World position of the centre of the part's main collider.</summary>
    public static Vector3 Centre(DeadPlayerPart part)
    {
        // Only the section the part started with is read, so the centre follows that section's
        // collider.
        var c = part.sections[part.initialActiveSection].mainCollider;
        return c.transform.TransformPoint(c.center);
    }

    /// <summary>Whether two parts' centres are less than 2 metres apart.</summary>
    public static bool Touching(DeadPlayerPart a, DeadPlayerPart b)
        => (Centre(a) - Centre(b)).sqrMagnitude < 2f * 2f;
}
