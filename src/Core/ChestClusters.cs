/*
 * Keeps a list of registered containers and turns them into chests with world-space bounds, then
 * groups chests whose bounds lie within the configured gap of each other. Register adds
 * containers. AllChests drops destroyed ones, keeps only built chests, and reuses cached bounds
 * until a container moves or rotates. TakeCluster grows a group outward from one chest and removes
 * its members from the pool it is given; GroupOf builds on it to return the group's accessible
 * members.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BetterChests.Core;

/// <summary>
/// The bounds are measured when AllChests builds the list and are not refreshed afterwards.
/// </summary>
internal readonly struct Chest(Container container, Bounds bounds)
{
    public Container Container { get; } = container;
    public Bounds Bounds { get; } = bounds;
}

// Groups chests that lie close together, judged by their collider bounds.
internal static class ChestClusters
{
    private static readonly Vector3 FallbackChestSize = Vector3.one;
    private static readonly List<Container> Containers = [];
    /// <summary>
    /// An entry is valid only while the container keeps the recorded position and rotation.
    /// </summary>
    private static readonly Dictionary<Container, (Vector3 Position, Quaternion Rotation, Bounds Bounds)> BoundsCache = [];

    internal static List<Chest> AllChests()
    {
        // Destroyed Unity objects compare equal to null. Stale cache keys are collected first and
        // then removed, because removing them while enumerating Keys would throw.
        if (Containers.RemoveAll(c => c == null) > 0)
        {
            List<Container>? gone = null;
            foreach (var container in BoundsCache.Keys)
                if (container == null) (gone ??= []).Add(container);
            gone?.ForEach(c => BoundsCache.Remove(c));
        }
        List<Chest> result = [];
        foreach (var container in Containers)
            if (IsChest(container)) result.Add(new Chest(container, BoundsOf(container)));
        return result;
    }

    // Every chest within the cluster gap of the one at the anchor, directly or through other chests, removed from the pool.
    internal static List<Chest> TakeCluster(List<Chest> pool, int anchor)
    {
        List<Chest> cluster = [pool[anchor]];
        pool.RemoveAt(anchor);
        var gap = BetterChests.Deposit.AutoDeposit.ClusterGap;
        // The cluster grows during this loop, so chests added later are also expanded and tested,
        // which makes grouping transitive.
        for (var i = 0; i < cluster.Count; i++)
        {
            var grown = cluster[i].Bounds;
            // Expand grows the total size, so each side moves out by the gap. With a gap of 1,
            // chests up to 1 m apart edge to edge intersect; with 0, only touching bounds do.
            grown.Expand(gap * 2);
            // Walking backwards keeps the unvisited indices valid after RemoveAt.
            for (var j = pool.Count - 1; j >= 0; j--)
            {
                if (!grown.Intersects(pool[j].Bounds)) continue;
                cluster.Add(pool[j]);
                pool.RemoveAt(j);
            }
        }
        return cluster;
    }

    // The accessible chests of the container's group, itself included; just itself when it is not a chest.
    internal static List<Container> GroupOf(Container container)
    {
        var all = AllChests();
        var index = all.FindIndex(c => c.Container == container);
        if (index < 0) return [container];
        List<Container> result = [];
        foreach (var chest in TakeCluster(all, index))
            if (chest.Container == container || CanAccess(chest.Container)) result.Add(chest.Container);
        return result;
    }

    // Whether the player may use this container, wards included.
    internal static bool CanAccess(Container container) =>
        container.CheckAccess(Game.instance.GetPlayerProfile().GetPlayerID()) &&
        !(container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position));

    // A built chest: not cart storage, a tombstone or a container that removes itself when empty.
    internal static bool IsChest(Container container) =>
        container != null
        && container.GetInventory() != null
        && container.m_wagon == null
        && !container.m_autoDestroyEmpty
        && container.GetComponent<TombStone>() == null
        && container.GetComponent<Piece>() != null
        && container.m_nview != null
        && container.m_nview.IsValid();

    private static Bounds BoundsOf(Container container)
    {
        var transform = container.transform;
        if (BoundsCache.TryGetValue(container, out var cached) && cached.Position == transform.position && cached.Rotation == transform.rotation) return cached.Bounds;

        var found = false;
        var bounds = default(Bounds);
        foreach (var collider in container.GetComponentsInChildren<Collider>())
        {
            // Disabled and trigger colliders do not count toward the chest's size.
            if (!collider.enabled || collider.isTrigger) continue;
            if (found) bounds.Encapsulate(collider.bounds);
            else { bounds = collider.bounds; found = true; }
        }
        // With no solid collider, a unit cube resting on the transform position is used. It is not
        // cached, so it is rebuilt on every call.
        if (!found)
            return new Bounds(transform.position + Vector3.up * (FallbackChestSize.y / 2f), FallbackChestSize);

        BoundsCache[container] = (transform.position, transform.rotation, bounds);
        return bounds;
    }

    internal static void Register(Container container)
    {
        // Duplicates and containers without an inventory are not added.
        if (container.GetInventory() != null && !Containers.Contains(container)) Containers.Add(container);
    }
}
