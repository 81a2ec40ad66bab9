/*
 * Tests the mix, where one dead player's torso ends up on another modded player's legs. On the
 * host, after 3 s both come back alive and "ZalbeRel.mix" goes to all. The torso's player is then
 * locked once and moved onto the legs, whose rig is hidden. Other tests check when no mix happens
 * and what each client sees. They also check how a mix ends: its seconds run out, H is held, a
 * client sends a split, a player dies or the plug-in is destroyed. Host tests start from TwoDead
 * or Mixed, and client tests from Told, which delivers a hand-built mix message.
 */
using System;
using System.Linq;
using Pigeon.Movement;
using PullYourselfTogether;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tests;

public class MixupTests
{
    /// <summary>
    /// An empty IGear, used only to see the legs' gear taken and given back.
    /// </summary>
    private sealed class Gun : IGear { }

    /// <summary>On the host: my torso falls by Five's legs, Five (modded with the protocol) dies too.</summary>
    private static (World, Player) TwoDead(int protocol = 1)
    {
        var world = new World();
        var five = GameManager.SpawnPlayer(5, "Five", new Vector3(1.5f, 0f, -4f), false);
        world.Run(0.04f);
        // Five announces itself with the given protocol; only protocol 1 leads to a mix here.
        world.Messages.Deliver("ZalbeRel.hello", 5, NetTests.Protocol(protocol));
        world.Me.Kill(null, default);
        five.Kill(null, default);
        return (world, five);
    }

    private static (World, Player) Mixed()
    {
        var (world, five) = TwoDead();
        // 3.5 s is past the 3 s a torso must reach before the mix.
        world.Run(3.5f);
        return (world, five);
    }

    /// <summary>On a client: the host's word that Zero's torso is on One's legs.</summary>
    private static World Told(ulong me)
    {
        var world = new World(me);
        // Spawns each of players 0, 1 and 2 other than the local one, at x equal to its id.
        foreach (var id in new ulong[] { 0, 1, 2 }.Where(id => id != me))
            GameManager.SpawnPlayer(id, id == 0 ? "Zero" : "One", new Vector3(id, 0f, 0f), false);
        world.Me.Gear[1] = new Gun();
        world.Me.EquipGear(1);
        world.Run(0.04f);
        // The payload is a ulong 0, a ulong 1 and the float 60, 20 bytes in the platform's byte
        // order, sent from client 0.
        world.Messages.Deliver("ZalbeRel.mix", 0, [.. BitConverter.GetBytes(0ul), .. BitConverter.GetBytes(1ul), .. BitConverter.GetBytes(60f)]);
        world.Run(0.04f);
        return world;
    }

    /// <summary>
    /// Hidden means every renderer under the third-person rig is off; with no renderers at all, All
    /// gives true.
    /// </summary>
    private static bool Hidden(Player player) => player.Animator.ThirdPersonRig.GetComponentsInChildren<Renderer>().All(r => !r.enabled);

    [Fact]
    public void A_steered_torso_on_a_modded_players_legs_mixes_them_once_3_s_old()
    {
        var (world, five) = TwoDead();
        using var _ = world;
        world.Run(2.8f);
        Assert.False(world.Me.IsAlive);
        // At 2.8 s both are still dead, and by 3.3 s both are alive.
        world.Run(0.5f);
        Assert.True(world.Me.IsAlive && five.IsAlive);
        Assert.Contains(world.Messages.Sent, m => m.Name == "ZalbeRel.mix" && m.To == CustomMessagingManager.All);

        // The torso's side: told, locked once, moved onto the legs, whose rig it hides.
        Assert.Contains("You're the torso on Five's legs", world.Log);
        // Exactly one lock, so the mix locks once, not once per frame.
        Assert.Equal(1, world.Me.MovementLocks);
        Assert.Equal(five.transform.position.x, world.Me.transform.position.x, 0.01f);
        Assert.True(Hidden(five));
    }

    [Fact]
    public void No_mix_with_another_protocol_with_mixups_off_or_with_a_torso_lying_still_until_held()
    {
        var (world, five) = TwoDead(protocol: 2);
        using (world) { world.Run(4f); Assert.False(five.IsAlive); }

        (world, five) = TwoDead();
        using (world) { Plugin.Mixups.Value = false; world.Run(4f); Assert.False(five.IsAlive); }

        // Turned off, nobody crawls: the torso only lies there, until somebody carries it.
        (world, five) = TwoDead();
        using (world)
        {
            Plugin.Enabled.Value = false;
            world.Run(4f);
            Assert.False(five.IsAlive);
            // Marking the torso as held brings the mix on within one 0.04 s step.
            world.Me.CurrentDeathPart.IsHeldByAnyPlayer = true;
            world.Run(0.04f);
            Assert.True(five.IsAlive);
        }
    }

    [Fact]
    public void On_the_legs_side_gear_cannot_be_held_and_the_waist_turns_to_the_torsos_aim()
    {
        using var world = Told(1);
        var torso = GameManager.GetPlayer(0);
        Assert.Contains("You're the legs under Zero's torso", world.Log);
        Assert.Null(world.Me.SelectedGear);
        Assert.False(torso.CollidersEnabled);
        Assert.True(Hidden(torso));

        world.Me.EquipGear(2);
        // Equipping during the mix leaves slot 0 and no gear.
        Assert.Equal((0, null), (world.Me.SelectedGearSlot, world.Me.SelectedGear));

        torso.transform.eulerAngles = new Vector3(0f, 90f, 0f);
        world.Run(0.02f);
        // The legs' waist takes the torso's yaw within one step.
        Assert.Equal(90f, world.Me.Animator.thirdPersonWaist.eulerAngles.y, 0.1f);
    }

    [Fact]
    public void A_third_player_is_told_and_keeps_the_torso_out_of_the_way()
    {
        using var world = Told(2);
        Assert.Contains("Zero's torso is on One's legs", world.Log);
        Assert.False(GameManager.GetPlayer(0).CollidersEnabled);
    }

    private static void AssertPulledApart(World world, Player five)
    {
        Assert.Contains(world.Messages.Sent, m => m.Name == "ZalbeRel.unmix");
        Assert.Contains("Pulled apart.", world.Log);
        Assert.Equal(0, world.Me.MovementLocks);
        Assert.False(Hidden(five));
        // After the split, the torso's player stands 1.3 m along x from Five.
        Assert.Equal(five.transform.position.x + 1.3f, world.Me.transform.position.x, 0.01f);
    }

    [Fact]
    public void The_mix_comes_apart_after_its_seconds()
    {
        var (world, five) = TwoDead();
        using var _ = world;
        // Set before the mix starts at 3.5 s, so the lock holds 9 s in and is gone 10 s in.
        Plugin.MixSeconds.Value = 10f;
        world.Run(3.5f);
        world.Run(9f);
        Assert.Equal(1, world.Me.MovementLocks);
        world.Run(1f);
        AssertPulledApart(world, five);
    }

    [Fact]
    public void Holding_the_split_key_or_a_clients_split_pulls_it_apart()
    {
        var (world, five) = Mixed();
        using (world)
        {
            world.Keys[UnityEngine.InputSystem.Key.H].Press();
            world.Run(1f);
            // After 1 s of holding H the mix still holds, and by 1.4 s it is over.
            Assert.Equal(1, world.Me.MovementLocks);
            world.Run(0.4f);
            AssertPulledApart(world, five);
        }

        (world, five) = Mixed();
        using (world)
        {
            world.Messages.Deliver("ZalbeRel.split", 5, [1]);
            AssertPulledApart(world, five);
        }

        using var client = Told(1);
        client.Keys[UnityEngine.InputSystem.Key.H].Press();
        client.Run(1.4f);
        // A client holding H sends the split to the host, client 0.
        Assert.Contains(client.Messages.Sent, m => m.Name == "ZalbeRel.split" && m.To == 0);
    }

    [Fact]
    public void A_death_pulls_it_apart_after_2_s()
    {
        var (world, five) = Mixed();
        using var _ = world;
        five.Kill(null, default);
        world.Run(1.2f);
        // The lock stays 1.2 s after Five's death and is gone by 2.2 s.
        Assert.Equal(1, world.Me.MovementLocks);
        world.Run(1f);
        Assert.Contains(world.Messages.Sent, m => m.Name == "ZalbeRel.unmix");
        Assert.Equal(0, world.Me.MovementLocks);
    }

    [Fact]
    public void The_legs_get_their_gear_back_when_told_it_is_over()
    {
        using var world = Told(1);
        // The unmix ends the mix at once, with no time run.
        world.Messages.Deliver("ZalbeRel.unmix", 0, BitConverter.GetBytes(0ul));
        Assert.IsType<Gun>(world.Me.SelectedGear);
        Assert.Contains("Pulled apart.", world.Log);
        Assert.True(GameManager.GetPlayer(0).CollidersEnabled);
        Assert.False(Hidden(GameManager.GetPlayer(0)));
    }

    [Fact]
    public void Unloading_ends_a_running_mix_and_unregisters_the_handlers()
    {
        var (world, five) = Mixed();
        using var _ = world;
        UnityEngine.Object.Destroy(world.Plugin.gameObject);
        Assert.Equal(0, world.Me.MovementLocks);
        Assert.False(Hidden(five));
        // After unloading, a hello is no longer handled, so Deliver returns false.
        Assert.False(world.Messages.Deliver("ZalbeRel.hello", 5, NetTests.Protocol(1)));
    }
}
