/*
 * Tests that loading the plug-in binds its settings with their defaults, creates its named
 * GameObject, patches three game methods under Plugin.Guid and logs a line, and that destroying
 * its GameObject undoes all of this. The other tests drive its debug commands by writing text
 * files into the BepInEx root, which World makes a fresh temp directory for each test. In the hub
 * each file is acted on and then deleted. Outside the hub a file stays where it is.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Pigeon.Movement;
using PullYourselfTogether;
using UnityEngine;
using Xunit;

namespace Tests;

public class PluginTests
{
    /// <summary>
    /// These are resolved by name through AccessTools, so a renamed game method makes this lookup
    /// fail.
    /// </summary>
    private static readonly System.Reflection.MethodBase[] Patched =
    [
        AccessTools.Method(typeof(PlayerLook), "HandleSpectatingCamera"),
        AccessTools.Method(typeof(Player), "SwapToSlot"),
        AccessTools.Method(typeof(PlayerAnimation), "LateUpdate"),
    ];

    /// <summary>
    /// GetPatchInfo gives null for a method with no patches, and the == true comparison turns that
    /// null into false.
    /// </summary>
    private static bool PatchedByPlugin(System.Reflection.MethodBase m)
        => Harmony.GetPatchInfo(m)?.Owners.Contains(Plugin.Guid) == true;

    [Fact]
    public void Loading_binds_the_settings_and_patches_and_unloading_removes_them()
    {
        using var world = new World();
        var config = world.Plugin.Config;
        // Each setting must exist under its section with this type and this default value.
        Assert.True(config.TryGetEntry<bool>("Crawling", "Enabled", out var enabled) && enabled.Value);
        Assert.True(config.TryGetEntry<float>("Crawling", "CrawlSpeed", out var speed) && speed.Value == 2.4f);
        Assert.True(config.TryGetEntry<float>("Crawling", "LookSensitivity", out var look) && look.Value == 0.1f);
        Assert.True(config.TryGetEntry<bool>("Mix-ups", "Enabled", out var mixups) && mixups.Value);
        Assert.True(config.TryGetEntry<float>("Mix-ups", "Seconds", out var seconds) && seconds.Value == 60f);
        Assert.True(config.TryGetEntry<UnityEngine.InputSystem.Key>("Mix-ups", "SplitKey", out var key) && key.Value == UnityEngine.InputSystem.Key.H);
        Assert.NotNull(World.Find("PullYourselfTogether"));
        Assert.All(Patched, m => Assert.True(PatchedByPlugin(m)));
        Assert.Contains("Pull Yourself Together 0.1.0 loaded", world.Log);

        Object.Destroy(world.Plugin.gameObject);
        // No frame runs between Destroy and these checks, so the unpatching and removal must
        // happen inside Destroy.
        Assert.All(Patched, m => Assert.False(PatchedByPlugin(m)));
        Assert.Null(World.Find("PullYourselfTogether"));
    }

    private static string Write(string name, string text)
    {
        // The files are named pullyourselftogether-<name>.txt.
        var path = Path.Combine(Paths.BepInExRootPath, "pullyourselftogether-" + name + ".txt");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void Test_files_in_the_hub_kill_crawl_to_the_legs_and_pose_then_go()
    {
        using var world = new World();
        // An empty die file is enough. Within 0.6 s, or 30 frames, the player dies and the file is
        // gone.
        var die = Write("die", "");
        world.Run(0.6f);
        Assert.False(world.Me.IsAlive);
        Assert.False(File.Exists(die));

        Write("crawl", "legs 5");
        Write("pose", "0 90 0");
        // With "legs 5", 5.5 s gives the crawl time to finish, so the player stands up again and
        // logs "back up".
        world.Run(5.5f);
        Assert.True(world.Me.IsAlive);
        Assert.Contains("back up", world.Log);
        Assert.Equal(90f, Crawl.Pose.eulerAngles.y, 0.01f);
        // Crawl.Pose is static and outlives the World, so it is put back to its default for later
        // tests.
        Crawl.Pose = Quaternion.Euler(Plugin.PoseEuler);
    }

    [Fact]
    public void A_crawl_file_steers_for_its_seconds_an_empty_one_does_nothing_and_outside_the_hub_files_wait()
    {
        using var world = new World();
        world.Me.Kill(null, default);
        // Two seconds let the torso settle, so its position before the file is written is a
        // resting one.
        world.Run(2f);
        var torso = world.Me.CurrentDeathPart.transform;
        var before = torso.position;
        var crawl = Write("crawl", "");
        world.Run(2f);
        Assert.False(File.Exists(crawl));
        // The empty crawl file is consumed but moves the torso by less than 0.01.
        Assert.Equal(0f, (torso.position - before).magnitude, 0.01f);

        // "x y seconds lunge": right of the camera for a second, then a lunge.
        Write("crawl", "1 0 1 1");
        // 1.6 s covers the one second of steering plus the lunge, which must carry the torso more
        // than 0.5 along x.
        world.Run(1.6f);
        Assert.True(torso.position.x - before.x > 0.5f);
        // The torso is still moved by physics and is not made kinematic.
        Assert.False(world.Me.CurrentDeathPart.rigidbody.isKinematic);

        // Once the level is no longer the hub, the bones file is left in place after a second.
        LevelData.IsHub = false;
        var bones = Write("bones", "");
        world.Run(1f);
        Assert.True(File.Exists(bones));
    }

    [Fact]
    public void The_bones_file_dumps_the_rig()
    {
        using var world = new World();
        Write("bones", "");
        world.Run(0.6f);
        // The dump logs the rig's name and whether it is active, each joint, and for each skinned
        // mesh its bone count, root bone and mesh.
        Assert.Contains("rig ThirdPersonRig active True", world.Log);
        Assert.Contains("joint_Spine03", world.Log);
        Assert.Contains("skinned Body: 13 bones, root joint_Hips, mesh Robot", world.Log);
    }
}
