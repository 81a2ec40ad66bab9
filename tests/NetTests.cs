/*
 * Tests the hello handshake and the sending of crawl input, using a simulated World that runs
 * frames, delivers named custom messages from a given sender id, and records what was sent. A
 * hello carries a protocol number as four bytes. The host adds a sender to Net.Modded only when
 * that number matches its own, and answers it. A client sets Net.HostHasMod from each hello the
 * host sends back. Crawl input is captured in one client world and replayed into a new host world,
 * because a World resets the engine when it is disposed.
 */
using System;
using System.Linq;
using PullYourselfTogether;
using Unity.Netcode;
using Xunit;

namespace Tests;

public class NetTests
{
    /// <summary>
    /// Four bytes from BitConverter in machine byte order, read back with BitConverter.ToInt32.
    /// </summary>
    internal static byte[] Protocol(int number) => BitConverter.GetBytes(number);

    [Fact]
    public void A_client_says_hello_once_a_connection_and_hears_whether_the_host_has_it()
    {
        using var world = new World(clientId: 1);
        world.Run(0.1f);
        var hello = Assert.Single(world.Messages.Sent, m => m.Name == "ZalbeRel.hello");
        // The hello goes to the host, id 0, and carries protocol 1.
        Assert.Equal((0ul, 1), (hello.To, BitConverter.ToInt32(hello.Bytes)));
        Assert.False(Net.HostHasMod);

        // HostHasMod follows the latest reply: 1 sets it and 2 clears it.
        world.Messages.Deliver("ZalbeRel.hello", 0, Protocol(1));
        Assert.True(Net.HostHasMod);
        world.Messages.Deliver("ZalbeRel.hello", 0, Protocol(2));
        Assert.False(Net.HostHasMod);

        NetworkManager.Singleton.StartClient(1);
        world.Run(0.1f);
        // Even after the client is started again with the same id, only one hello is on record.
        Assert.Single(world.Messages.Sent, m => m.Name == "ZalbeRel.hello");
    }

    [Fact]
    public void The_host_counts_a_client_with_its_protocol_as_modded_and_answers()
    {
        using var world = new World();
        // Run steps in 0.02 s frames, so 0.04 gives two frames before the messages arrive.
        world.Run(0.04f);
        world.Messages.Deliver("ZalbeRel.hello", 5, Protocol(1));
        world.Messages.Deliver("ZalbeRel.hello", 6, Protocol(2));
        Assert.Contains(5ul, Net.Modded);
        Assert.DoesNotContain(6ul, Net.Modded);
        // Only sender 5, whose protocol matched, gets a reply.
        Assert.Contains(world.Messages.Sent, m => m.Name == "ZalbeRel.hello" && m.To == 5 && BitConverter.ToInt32(m.Bytes) == 1);
    }

    [Fact]
    public void A_clients_crawl_input_reaches_the_host()
    {
        byte[] input;
        // The client world is disposed before the host world is built, so only the captured bytes
        // carry over.
        using (var client = new World(clientId: 1))
        {
            client.Run(0.04f);
            client.Messages.Deliver("ZalbeRel.hello", 0, Protocol(1));
            // The player is dead and the host has said hello, so the W key counts as crawl input.
            client.Me.Kill(null, default);
            client.Keys.wKey.Press();
            client.Run(0.1f);
            input = client.Messages.Sent.Last(m => m.Name == "ZalbeRel.input" && m.To == 0).Bytes;
        }

        using var host = new World();
        host.Run(0.04f);
        host.Messages.Deliver("ZalbeRel.input", 1, input);
        Assert.True(Crawl.Inputs.TryGetValue(1, out var order));
        Assert.Equal(1f, order.Move.y, 0.01f);
        // The last byte of the payload is read as the lunge count.
        Assert.Equal(input[^1], order.Lunges);
    }
}
