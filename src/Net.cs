using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace PullYourselfTogether;

/// <summary>
/// Carries the host's word to players (a mix-up starting or ending) and a player's word
/// to the host (crawl keys, a request to split).
///
/// It also finds out who else has the mod. A client sends a hello with its protocol
/// number. The host answers with its own. A player whose number differs is treated as
/// not having the mod.
/// </summary>
internal static class Net
{
    private const string Hello = "ZalbeRel.hello";
    private const string Input = "ZalbeRel.input";
    private const string Mix   = "ZalbeRel.mix";
    private const string Unmix = "ZalbeRel.unmix";
    private const string Split = "ZalbeRel.split";

    private static CustomMessagingManager registered;
    private static bool helloSent;

    /// <summary>On a client: whether the host has the mod with the same protocol
    /// number.</summary>
    public static bool HostHasMod { get; private set; }

    /// <summary>On the host: which players use the mod's own protocol number.</summary>
    public static readonly HashSet<ulong> Modded = new();

    public static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    public static ulong Me    => NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0;

    /// <summary>Call it every frame: registers the message handlers once the
    /// connection is up, and says hello once there is a host to answer.</summary>
    public static void Tick()
    {
        var nm = NetworkManager.Singleton;
        var cmm = nm != null && nm.IsListening ? nm.CustomMessagingManager : null;

        // A new or dropped messaging manager means a new connection: the old handlers and all
        // per-connection state are cleared before registering on the new one.
        if (!ReferenceEquals(cmm, registered))
        {
            Unregister();
            if (cmm != null)
            {
                registered = cmm;
                cmm.RegisterNamedMessageHandler(Hello, OnHello);
                cmm.RegisterNamedMessageHandler(Input, OnInput);
                cmm.RegisterNamedMessageHandler(Mix, OnMix);
                cmm.RegisterNamedMessageHandler(Unmix, OnUnmix);
                cmm.RegisterNamedMessageHandler(Split, OnSplit);
            }
        }
        // Nothing is registered while not listening, so nothing below runs and nothing is sent.
        if (registered == null) return;

        // The host always counts itself as modded and as having the mod; it sends no hello to
        // itself.
        if (nm!.IsServer)
        {
            HostHasMod = true;
            Modded.Add(nm.LocalClientId);
        }
        else if (!helloSent && nm.IsConnectedClient)
        {
            // Set before sending, so a client says hello only once per connection; Unregister
            // resets it.
            helloSent = true;
            Send(Hello, 0, w => w.WriteValueSafe(Plugin.Protocol));
        }
    }

    public static void Unregister()
    {
        if (registered != null)
        {
            // Unregistering can throw when the manager is already shut down; the state below is
            // still reset.
            try { foreach (var name in new[] { Hello, Input, Mix, Unmix, Split }) registered.UnregisterNamedMessageHandler(name); }
            catch (Exception) { }
        }
        registered = null;
        helloSent = false;
        HostHasMod = false;
        Modded.Clear();
        // Crawl input is keyed by client id, which means nothing on the next connection.
        Crawl.Inputs.Clear();
    }

    // ---------------------------------------------------------------- sending

    /// <summary>to: the client id to send to; 0 is the host.</summary>
    private static void Send(string name, ulong to, Writer write, NetworkDelivery delivery = NetworkDelivery.Reliable)
    {
        if (registered == null) return;
        // 64 bytes is the starting size; Allocator.Temp memory is freed by the using at the end of
        // the call.
        using var writer = new FastBufferWriter(64, Allocator.Temp);
        write(writer);
        registered.SendNamedMessage(name, to, writer, delivery);
    }

    private static void SendToAll(string name, Writer write)
    {
        if (registered == null) return;
        using var writer = new FastBufferWriter(64, Allocator.Temp);
        write(writer);
        registered.SendNamedMessageToAll(name, writer, NetworkDelivery.Reliable);
    }

    // ------------------------------------------------------------------ input

    public static void SendInput(Vector2 move, byte lunges)
    {
        if (IsHost)
        {
            Crawl.SetInput(Me, move, lunges);
            return;
        }
        // Input is sent every frame, so a lost or late packet is dropped rather than resent or
        // applied out of order.
        Send(Input, 0, w => { w.WriteValueSafe(move); w.WriteValueSafe(lunges); },
             NetworkDelivery.UnreliableSequenced);
    }

    private static void OnInput(ulong sender, FastBufferReader r)
    {
        // Only the host moves torsos; a client ignores input sent to it.
        if (!IsHost) return;
        r.ReadValueSafe(out Vector2 move);
        r.ReadValueSafe(out byte lunges);
        Crawl.SetInput(sender, move, lunges);
    }

    // ------------------------------------------------------------------ hello

    private static void OnHello(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out int protocol);

        if (IsHost)
        {
            // A player with another number is logged but kept out of Modded, so the host starts no
            // mix-ups with them.
            if (protocol == Plugin.Protocol) Modded.Add(sender);
            Plugin.Log.LogInfo($"Pull Yourself Together: player {sender} has it too" +
                               (protocol == Plugin.Protocol ? "" : " (another version: no mix-ups with them)"));

            // Answer them, so they know us too.
            Send(Hello, sender, w => w.WriteValueSafe(Plugin.Protocol));
        }
        else
        {
            // A reply with another number sets HostHasMod back to false.
            HostHasMod = protocol == Plugin.Protocol;
            Plugin.Log.LogInfo("Pull Yourself Together: the host has it" +
                               (HostHasMod ? "" : " (another version: flopping only)"));
        }
    }

    // ------------------------------------------------ mix-ups (host to all)

    public static void SendMix(ulong torso, ulong legs, float seconds)
    {
        // Clients are told first, then the host applies it locally; the host's own OnMix returns
        // early, so it is not applied twice.
        SendToAll(Mix, w => { w.WriteValueSafe(torso); w.WriteValueSafe(legs); w.WriteValueSafe(seconds); });
        Mixup.Begin(torso, legs, seconds);
    }

    public static void SendUnmix(ulong torso)
    {
        SendToAll(Unmix, w => w.WriteValueSafe(torso));
        Mixup.End(torso);
    }

    public static void SendSplit()
    {
        if (IsHost) { Mixup.SplitRequested(Me); return; }
        // The byte carries nothing; the message name alone is the request.
        Send(Split, 0, w => w.WriteValueSafe((byte)1));
    }

    private static void OnMix(ulong sender, FastBufferReader r)
    {
        // The host already applied it when sending.
        if (IsHost) return;
        r.ReadValueSafe(out ulong torso);
        r.ReadValueSafe(out ulong legs);
        r.ReadValueSafe(out float seconds);
        Mixup.Begin(torso, legs, seconds);
    }

    private static void OnUnmix(ulong sender, FastBufferReader r)
    {
        if (IsHost) return;
        r.ReadValueSafe(out ulong torso);
        Mixup.End(torso);
    }

    private static void OnSplit(ulong sender, FastBufferReader r)
    {
        // The sender id comes from the transport, so a client can only ask to split for itself.
        if (IsHost) Mixup.SplitRequested(sender);
    }

    private delegate void Writer(FastBufferWriter w);
}
