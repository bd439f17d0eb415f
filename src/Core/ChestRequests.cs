using System;
using System.Collections.Generic;
using UnityEngine;

namespace BetterChests.Core;

// Asks a chest's owner to open it for the local player, once per chest however many callers wait on
// it, and hands every waiting caller the answer.
internal static class ChestRequests
{
    /// <summary>
    /// Seconds an unanswered request waits before its callers are refused.
    /// </summary>
    private const float RequestTimeout = 5f;

    // Requests waiting for their answer, and the chests the player asked to open meanwhile.
    private static readonly Dictionary<Container, Waiting> Awaiting = [];
    private static readonly HashSet<Container> OpenedByPlayer = [];

    internal static void Request(Container chest, Action<bool> answered)
    {
        // The chest open in the inventory screen, and owned here, needs no asking.
        var gui = InventoryGui.instance;
        if (gui != null && gui.m_currentContainer == chest && chest.IsOwner())
        {
            answered(true);
            return;
        }

        // Only one request per chest is ever sent; later callers share its answer.
        if (Awaiting.TryGetValue(chest, out var waiting))
        {
            waiting.Callers.Add(answered);
            return;
        }
        Awaiting[chest] = new Waiting { AskedAt = Time.time, Callers = [answered] };
        chest.m_nview.InvokeRPC("RPC_RequestOpen", Game.instance.GetPlayerProfile().GetPlayerID());
    }

    // Only a plain press counts as asking to open; hold interactions are ignored.
    internal static void BeforeInteract(Container chest, bool hold)
    {
        if (!hold && Awaiting.ContainsKey(chest)) OpenedByPlayer.Add(chest);
    }

    // True takes the answer as the mod's, so the game's handler is skipped; the panel opens as usual
    // only when the player also asked to open the chest meanwhile.
    internal static bool OnOpenResponse(Container chest, bool granted)
    {
        if (!Awaiting.TryGetValue(chest, out var waiting)) return false;

        // Removed before the callers run, since a caller may send a fresh request.
        Awaiting.Remove(chest);
        var ok = granted && chest.m_nview.IsValid() && chest.IsOwner();
        foreach (var answered in waiting.Callers) answered(ok);
        return !OpenedByPlayer.Remove(chest);
    }

    // A request the chest never answers would keep its callers waiting forever: after RequestTimeout
    // they are refused.
    internal static void Update()
    {
        List<Container>? stale = null;
        foreach (var entry in Awaiting)
            // A destroyed container compares equal to null.
            if (entry.Key == null || Time.time - entry.Value.AskedAt > RequestTimeout) (stale ??= []).Add(entry.Key);
        if (stale == null) return;

        // Collected first, because a refused caller may send a fresh request.
        foreach (var chest in stale)
        {
            var waiting = Awaiting[chest];
            Awaiting.Remove(chest);
            OpenedByPlayer.Remove(chest);
            foreach (var answered in waiting.Callers) answered(false);
        }
    }

    private sealed class Waiting
    {
        public float AskedAt;
        public List<Action<bool>> Callers = null!;
    }
}
