/*
 * Tests the puppet, an object named "PullYourselfTogether puppet" that is built from the
 * third-person rig's bones when the player's torso dies. While the puppet shows, the torso's own
 * mesh renderers are hidden, and directional input moves its shoulders. The puppet is removed when
 * the player is resurrected or the plug-in is turned off. It is hidden while the torso is held. A
 * rig without the expected bone names gets a warning and no puppet.
 */
using System.Linq;
using Pigeon.Movement;
using PullYourselfTogether;
using UnityEngine;
using Xunit;

namespace Tests;

public class PuppetTests
{
    /// <summary>
    /// Inactive children are searched too, so bones of a hidden puppet are still found. The result
    /// is null when there is no puppet or no bone with that name.
    /// </summary>
    private static Transform Bone(string name)
        => World.Find("PullYourselfTogether puppet")?.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name == name);

    [Fact]
    public void A_dead_torso_gets_a_stroking_puppet_that_goes_when_the_player_lives()
    {
        using var world = new World();
        world.Me.Kill(null, default);
        // The torso's first renderer shows whether its own meshes are visible.
        var mesh = world.Me.CurrentDeathPart.sections[0].meshes[0].Renderer;
        world.Run(0.04f);
        Assert.NotNull(Bone("joint_Spine03"));
        Assert.False(mesh.enabled);

        world.Keys.aKey.Press();
        world.Run(2f);
        // Two seconds after A is pressed, two samples 0.2 s apart must differ, which shows the
        // shoulder keeps moving.
        var shoulder = Bone("joint_Shoulder_L").localRotation;
        world.Run(0.2f);
        Assert.NotEqual(shoulder, Bone("joint_Shoulder_L").localRotation);

        world.Me.Resurrect_ServerRpc(Vector3.zero);
        // Two frames are enough for resurrection to remove the puppet.
        world.Run(0.04f);
        Assert.Null(World.Find("PullYourselfTogether puppet"));
    }

    [Fact]
    public void A_torso_held_when_it_dies_shows_its_own_meshes_and_hides_the_puppet_until_dropped()
    {
        using var world = new World();
        world.Me.Kill(null, default);
        var torso = world.Me.CurrentDeathPart;
        // While the torso is held, the puppet's bones are inactive and the torso's meshes show.
        // Dropping it swaps them back.
        torso.IsHeldByAnyPlayer = true;
        world.Run(0.04f);
        Assert.False(Bone("joint_Spine03").gameObject.activeInHierarchy);
        Assert.True(torso.sections[0].meshes[0].Renderer.enabled);

        torso.IsHeldByAnyPlayer = false;
        world.Run(0.04f);
        Assert.True(Bone("joint_Spine03").gameObject.activeInHierarchy);
        Assert.False(torso.sections[0].meshes[0].Renderer.enabled);
    }

    [Fact]
    public void Turning_the_plugin_off_takes_every_puppet_away()
    {
        using var world = new World();
        world.Me.Kill(null, default);
        world.Run(0.04f);
        // Turning the static setting off removes the puppet and shows the meshes again within two
        // frames.
        Plugin.Enabled.Value = false;
        world.Run(0.04f);
        Assert.Null(World.Find("PullYourselfTogether puppet"));
        Assert.True(world.Me.CurrentDeathPart.sections[0].meshes[0].Renderer.enabled);
    }

    [Fact]
    public void A_rig_without_the_usual_bones_gets_a_warning_and_no_puppet()
    {
        using var world = new World();
        // Renaming joint_Spine03 before death is enough to make the rig unrecognised.
        world.Me.Animator.ThirdPersonRig.GetComponentsInChildren<Transform>().First(t => t.name == "joint_Spine03").name = "Chest";
        world.Me.Kill(null, default);
        world.Run(0.04f);
        Assert.Contains("rig isn't the usual one", world.Log);
        Assert.Null(World.Find("PullYourselfTogether puppet"));
    }
}
