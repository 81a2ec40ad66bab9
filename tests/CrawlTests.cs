using Pigeon.Movement;
using PullYourselfTogether;
using UnityEngine;
using Xunit;

namespace Tests;

public class CrawlTests
{
    private static Vector3 Centre(Player player) => Parts.Centre(player.CurrentDeathPart);

    /// <summary>A solid box, a wall or a ledge, centred at the point.</summary>
    private static void Box(Vector3 at, Vector3 size)
    {
        var box = new GameObject("Box");
        box.transform.position = at;
        // The collider's centre stays at zero, so the box spans at ± size/2; the wall at x 2.5
        // with size 1 covers x 2 to 3.
        box.AddComponent<BoxCollider>().size = size;
    }

    /// <summary>Dead, then turned to the yaw, so the camera (and with it W) faces that way.</summary>
    private static World Dead(float yaw, Vector3 at = default)
    {
        var world = new World();
        world.Me.transform.position = at;
        // The player dies facing yaw 180 and is turned only afterwards, so what the test sees
        // comes from the turn after death, not from the facing at death.
        world.Me.transform.eulerAngles = new Vector3(0f, 180f, 0f);
        world.Me.Kill(null, default);
        world.Me.transform.eulerAngles = new Vector3(0f, yaw, 0f);
        return world;
    }

    [Fact]
    public void W_crawls_the_torso_along_the_camera_yaw_at_its_rest_height()
    {
        using var world = Dead(90f);
        world.Keys.wKey.Press();
        world.Run(4f);
        var centre = Centre(world.Me);
        // Yaw 90 points W along +x, so in 4 s the centre must pass x 3, keep z at 0 within 0.05
        // and sit at 0.18 m.
        Assert.True(centre.x > 3f, $"{centre}");
        Assert.Equal(0f, centre.z, 0.05f);
        Assert.Equal(0.18f, centre.y, 0.01f);
        // Kinematic while crawling, so Physics.Step, which skips kinematic bodies, applies no
        // gravity to it.
        Assert.True(world.Me.CurrentDeathPart.rigidbody.isKinematic);
    }

    [Fact]
    public void A_wall_stops_the_torso_and_it_slides_along()
    {
        using var world = Dead(45f);
        Box(new Vector3(2.5f, 0.5f, 0f), new Vector3(1f, 1f, 20f));
        world.Keys.wKey.Press();
        world.Run(5f);
        var centre = Centre(world.Me);
        // Yaw 45 pushes along +x and +z; the wall's near face is at x 2, so the centre stops
        // between 1.5 and 2 while z keeps growing past 3.
        Assert.InRange(centre.x, 1.5f, 2f);
        Assert.True(centre.z > 3f, $"{centre}");
    }

    [Fact]
    public void Off_the_floor_edge_it_is_let_go()
    {
        using var world = Dead(90f, new Vector3(18f, 0f, 0f));
        world.Keys.wKey.Press();
        world.Run(4f);
        Assert.False(world.Me.CurrentDeathPart.rigidbody.isKinematic);
        Assert.True(Centre(world.Me).y < 0f);
    }

    [Fact]
    public void Off_a_ledge_a_metre_high_it_tumbles_down_to_the_floor_below()
    {
        using var world = Dead(90f, new Vector3(0f, 1f, 0f));
        // The ledge's top is at y 1 and it spans x -2 to 2, so crawling past x 2 leaves it, and a
        // centre under 0.5 means it reached the lower floor.
        Box(new Vector3(0f, 0.5f, 0f), new Vector3(4f, 1f, 20f));
        world.Keys.wKey.Press();
        world.Run(4f);
        var centre = Centre(world.Me);
        Assert.True(centre.x > 3f, $"{centre}");
        Assert.True(centre.y < 0.5f, $"{centre}");
    }

    [Fact]
    public void Space_lunges_forward_and_up_once_in_its_cooldown()
    {
        using var world = Dead(90f);
        world.Keys.wKey.Press();
        world.Run(2f);
        world.Keys.spaceKey.Press();
        world.Run(0.04f);
        var rb = world.Me.CurrentDeathPart.rigidbody;
        Assert.False(rb.isKinematic);
        // The lunge velocity along the facing (+x) is checked against 2.4 × 1.8 within 0.05, with
        // an upward part between 5 and 5.5.
        Assert.Equal(2.4f * 1.8f, rb.linearVelocity.x, 0.05f);
        Assert.InRange(rb.linearVelocity.y, 5f, 5.5f);

        world.Run(0.3f);
        var falling = rb.linearVelocity.y;
        world.Keys.spaceKey.Press();
        world.Run(0.04f);
        // After 0.3 s of falling, a second Space inside the cooldown gives no new upward kick, so
        // vertical speed keeps dropping.
        Assert.True(rb.linearVelocity.y < falling);
    }

    [Fact]
    public void Without_the_hosts_plugin_the_client_hops_its_torso_at_most_every_0_75_s()
    {
        using var world = new World(clientId: 1);
        world.Me.Kill(null, default);
        world.Keys.wKey.Press();
        var rb = world.Me.CurrentDeathPart.rigidbody;
        var hops = new System.Collections.Generic.List<float>();
        var until = Time.time + 3f;
        for (var last = 0f; hops.Count < 4 && Time.time < until; last = rb.linearVelocity.y)
        {
            world.Run(0.02f);
            // A hop is counted when vertical speed rises above 1 after being at or below 0 on the
            // step before; the loop ends at four hops or after 3 s.
            if (rb.linearVelocity.y > 1f && last <= 0f) hops.Add(Time.time);
        }
        Assert.Equal(4, hops.Count);
        for (var i = 1; i < hops.Count; i++) Assert.True(hops[i] - hops[i - 1] >= 0.74f, $"{hops[i] - hops[i - 1]}");
        // With no turn set, forward is +z, so the hops move the torso along z while x stays at 0.
        Assert.Equal(0f, rb.position.x, 0.01f);
        Assert.True(rb.position.z > 1f);
    }

    [Fact]
    public void The_camera_orbits_behind_the_torso_pulled_in_by_a_wall_and_turned_by_the_mouse()
    {
        using var world = Dead(0f);
        world.Run(0.04f);
        var look = world.Me.PlayerLook.transform;
        var pivot = Centre(world.Me) + Vector3.up * 0.55f;
        // The pivot is 0.55 m above the torso's centre, and the camera sits 2.8 m from it, behind
        // (lower z, as yaw 0 faces +z) and above.
        Assert.Equal(2.8f, (look.position - pivot).magnitude, 0.01f);
        Assert.True(look.position.z < pivot.z && look.position.y > pivot.y);

        // A wall 0.5 m thick centred at z -2 stands in the camera's path, so the orbit distance
        // must shrink below 2.
        Box(new Vector3(0f, 1f, -2f), new Vector3(4f, 2f, 0.5f));
        world.Run(0.04f);
        Assert.True((look.position - pivot).magnitude < 2f);

        UnityEngine.InputSystem.Mouse.current.delta.value = new Vector2(0f, -900f);
        world.Run(0.04f);
        // A downward delta this large still leaves the pitch at 65 degrees.
        Assert.Equal(65f, look.eulerAngles.x, 0.1f);
    }

    [Fact]
    public void Turned_off_there_is_no_crawling()
    {
        using var world = Dead(90f);
        // Turning Plugin.Enabled off after the death leaves the torso at x 0 despite W, and no
        // puppet object is created.
        Plugin.Enabled.Value = false;
        world.Keys.wKey.Press();
        world.Run(3f);
        Assert.Equal(0f, Centre(world.Me).x, 0.01f);
        Assert.Null(World.Find("PullYourselfTogether puppet"));
    }
}
